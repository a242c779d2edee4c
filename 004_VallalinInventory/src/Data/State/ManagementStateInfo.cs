namespace Vallalin.Inventory.Data.State
{
    public class ManagementStateInfo
    {
        /// <summary>
        /// Each management section is created non-null by default, so deserialized state without it
        /// still has all flags false.
        /// </summary>
        public WebManagementInfo WebManagement { get; set; } = new WebManagementInfo();

        public SshManagementInfo SshManagement { get; set; } = new SshManagementInfo();

        public KvmManagementInfo KvmManagement { get; set; } = new KvmManagementInfo();
    }

    public class WebManagementInfo
    {
        /// <summary>
        /// True if vendor IPMI supports WEB-interface
        /// </summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Deprecated
        /// </summary>
        public string Url { get; set; } = null;
    }

    public class SshManagementInfo
    {
        /// <summary>
        /// True if vendor IPMI supports SSH-interface
        /// </summary>
        public bool Enabled { get; set; } = false;
    }

    public class KvmManagementInfo
    {
        /// <summary>
        /// True if vendor IPMI supports KVM-interface
        /// </summary>
        public bool Enabled { get; set; } = false;
    }
}
