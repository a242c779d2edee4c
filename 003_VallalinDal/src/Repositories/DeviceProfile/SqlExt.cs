/*
 * Doubles each single quote in the string so it can be embedded in a quoted SQL literal, for
 * example it's becomes it''s; null, empty or whitespace-only input gives an empty string.
 */
namespace Vallalin.Dal.Repositories.DeviceProfile
{
  public static class SqlExt
  {
    public static string ToSqlSafe(this string str) { return string.IsNullOrWhiteSpace(str) ? "" : str.Replace("'", "''"); }
  }
}
