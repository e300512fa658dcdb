/*
 * Row shape for a license key. The service fills the name, key, dates, status, mac and software
 * fields before the insert, which leaves id, security_stamp and remaining_days unwritten.
 */
using System;

namespace WelvaNix.Model
{
    public class Keys
    {
        public int id { get; set; }
        public string customer_name { get; set; }
        public string license_key { get; set; }
        public DateTime start_date { get; set ; }
        public DateTime end_date { get; set; }
        public string security_stamp { get; set; }
        public string mac { get; set; }
        public string status { get; set; }
        public string software_name { get; set; }
        public int remaining_days { get; set; }
    }
}
