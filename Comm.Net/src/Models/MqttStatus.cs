/*
 * Room state that can travel as event data because it derives from EventArgs. Its snake_case
 * properties cover room and group ids, a sequence number, call and room types, status, password,
 * sharing flags, Participant entries and Plugin entries.
 */
using Lordezo.Wrapper.Models;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Comm.Net.Models
{
    public class MqttStatus : EventArgs
    {
        public string room_id { get; set; }
        public List<Participant> participants { get; set; }
        public int sequence { get; set; }
        public string initial_room_id { get; set; }
        public string web_password { get; set; }
        public bool always_on { get; set; }
        public string room_type { get; set; }
        public string call_type { get; set; }
        public string status { get; set; }
        public string group_id { get; set; }
        public bool is_shareable { get; set; }
        public string group_share_url { get; set; }
        public List<Plugin> plugins { get; set; }
    }
}
