namespace Selrelio.OBAC.Core.Config
{
    public enum SubjectTypeEnum
    {
        User
    }

    public class SubjectInfo
    {
        public int SubjectId { get; set; }
        public SubjectTypeEnum SubjectType { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// May be null, since intId and stringId are optional when a subject is made.
        /// </summary>
        public int? ExternalIntId { get; set; }
        public string ExternalStringId { get; set; }
    }
}
