/*
 * Reads the enabled domain-to-category rules inside the caller's open transaction and normalises
 * each domain for comparison.
 */
using Microsoft.Data.Sqlite;

namespace CalteTra.DAL;

public static class WebsiteDomainCategoryRuleDAL
{
    public static List<(string Domain,string CategoryName,bool IncludeSubdomains)> GetEnabledRules(SqliteTransaction transaction,CancellationToken cancellationToken)
    {
        // A transaction whose Connection is null has already ended, so the read fails early with
        // InvalidOperationException.
        using var command=(transaction.Connection??throw new InvalidOperationException("事务已结束。")).CreateCommand();command.Transaction=transaction;
        // Longest domains come first, so a caller scanning in order meets shop.example.com before
        // example.com.
        command.CommandText="SELECT wdcr_domain,wdcr_category_name,wdcr_include_subdomains FROM WebsiteDomainCategoryRule WHERE wdcr_enabled=1 ORDER BY length(wdcr_domain) DESC,wdcr_domain";
        var result=new List<(string Domain,string CategoryName,bool IncludeSubdomains)>();using var reader=command.ExecuteReader();
        while(reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // " Shop.Example.COM. " becomes "shop.example.com"; only a stored 1 turns subdomain
            // matching on.
            result.Add((reader.GetString(0).Trim().TrimEnd('.').ToLowerInvariant(),reader.GetString(1).Trim(),reader.GetInt32(2)==1));
        }
        return result;
    }
}
