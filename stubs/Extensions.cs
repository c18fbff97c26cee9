// Stand-in for ABP Framework (Volo.Abp): the extension methods the services call.
using System.Linq.Expressions;

namespace System;

public static class AbpExtensions
{
    public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);
    public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate) =>
        condition ? query.Where(predicate) : query;
}
