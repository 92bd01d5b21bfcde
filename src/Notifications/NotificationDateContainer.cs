/*
 * Holds one timestamp that Newtonsoft.Json fills from the JSON field "last_backup_time".
 */
using Newtonsoft.Json;

namespace IDEA.TestExecutive.App.Notifications
{
    public class NotificationDateContainer
    {
        [JsonProperty("last_backup_time")]
        public System.DateTime DateTime { get; set; }
    }
}
