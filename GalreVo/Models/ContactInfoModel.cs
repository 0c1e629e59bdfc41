namespace GalreVo.Models
{
    /// <summary>
    /// Model class for user contact info details.
    /// </summary>
    public class ContactInfoModel
    {
        /// <summary>
        /// Plain auto-properties: unlike the other models, edits here raise no change notification.
        /// </summary>
        public string Name { get; set; }

        public string EmailID { get; set; }

        public string ContactDetail { get; set; }

        public string MessageText { get; set; }
    }
}
