namespace Selrelio.OBAC.Core.Settings
{
    public class ObacConfig
    {
        public ObacConfiguration Configuration { get; set; }
    }

    public class ObacConfiguration
    {
        public ObacStoreTypeConfiguration Store { get; set; }
    }

    /// <summary>
    /// Connection: the connection string of the store's database.
    /// </summary>
    public class ObacStoreTypeConfiguration
    {
        public string Connection { get; set; }
    }
}
