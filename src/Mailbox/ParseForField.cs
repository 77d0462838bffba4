/*
 * Plain holder for one numbered parse rule read from mailbox configuration by
 * SimpleMailbox.GetParseForField; GetValue returns its argument unchanged.
 */
using System;

namespace SelraNia.EmailGateway.Logic.Mailbox
{
    public class ParseForField
    {
        public Int64 FieldID { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public int SubStart { get; set; }
        public int SubLength { get; set; }
        public string MailSection { get; set; }
        public string Value { get; set; } 

        public ParseForField() { }

        public string GetValue(string str)
        {
            return str;
        }

    }
}
