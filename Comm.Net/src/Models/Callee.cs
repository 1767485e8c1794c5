/*
 * One entry of CallArgument.participantList, holding identifiers, a display name and an avatar URL
 * as plain strings.
 */
using System.Text.Json.Serialization;

namespace Comm.Net.Models
{
    public class Callee
    {
        public string linkId { get; set; }
        public string id { get; set; }
        public string webUserId { get; set; }
        public string name { get; set; }
        public string avatarUrl { get; set; }
    }
}
