namespace Vallalin.Common.Types
{
    /// <summary>
    /// The catalog every other catalog hangs under (created by the database baseline).
    /// </summary>
    public static class RootCatalog
    {
        public const int Id = 1;
        public const string Name = "Root";
    }

    /// <summary>
    /// The first user, who may do everything.
    /// </summary>
    public static class RootUser
    {
        public const int Id = 1;
        public const string Name = "root";
    }
}
