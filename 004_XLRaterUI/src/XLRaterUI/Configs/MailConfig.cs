/*
 * Describes one mail job: recipients, subject, body, and range names and attachments as single
 * strings, plus send flags. The flag text given to the full constructor goes through
 * DecodeSendMailParameters. That method accepts either a JSON array of objects keyed "Send Mail",
 * "Send Individually" and "Body Format", or a plain word. It returns lowercased values, which the
 * constructor then tests by substring.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRaterUI.Configs
{
    public class MailConfig
    {
        public Int32 Id { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        [JsonProperty("RangeNames")]
        public string RangeNames { get; set; }
        [JsonProperty("Attachments")]
        public string Attachments { get; set; }
        
        public bool SendMail { get; set; }
        public bool SendIndividualMail { get; set; }
        public bool IsHtmlBody { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        public MailConfig() { }

        public MailConfig(int id, string to, string cc, string bcc, string subject, string body, string rangeNames, string attachments, string sendMail, string errorLogCellAddress)
        {
            Id = id;
            To = to;
            Cc = cc;
            Bcc = bcc;
            Subject = subject;
            Body = body;
            RangeNames = rangeNames;
            Attachments = attachments;            
            var sendMailParameter = DecodeSendMailParameters(sendMail);
            // "yes" sets a flag because it contains "y". Any body format that contains "htm", such
            // as "html", selects HTML.
            SendMail = sendMailParameter.SendMail.Contains("y") ;
            SendIndividualMail = sendMailParameter.SendIndividualMail.Contains("y");
            IsHtmlBody = sendMailParameter.BodyFormat.Contains("htm");
            ErrorLogCellAddress = errorLogCellAddress;
        }

        /// <summary>
        /// Starts the strings empty and all three flags false. ErrorLog stays null.
        /// </summary>
        public MailConfig(int id)
        {
            Id = id;
            To = String.Empty;
            Cc = String.Empty;
            Bcc = String.Empty;
            Subject = String.Empty;
            Body = String.Empty;
            RangeNames = String.Empty;
            Attachments = String.Empty;
            SendMail = false;
            SendIndividualMail = false;
            IsHtmlBody = false;
            ErrorLogCellAddress = String.Empty;
        }

        /// <summary>
        /// Treats the whole text as the Send Mail value when it does not parse as a non-empty JSON
        /// list. For example, "Yes" fails to parse and gives SendMail "yes", SendIndividualMail
        /// "no" and BodyFormat "text". A null text throws at that fallback.
        /// </summary>
        private static SendMailParameter DecodeSendMailParameters(string text)
        {            
            List<SendMailParameter> sendMailParameter;
            try
            {                
                sendMailParameter = JsonConvert.DeserializeObject<List<SendMailParameter>>(text);
            }
            catch
            {
                sendMailParameter = null;
            }

            if (sendMailParameter != null && sendMailParameter.Count > 0)
            {
                // Only the first array element is read. A missing key becomes "no" or "text", and
                // only BodyFormat is trimmed.
                return new SendMailParameter() { SendMail = (sendMailParameter[0].SendMail ?? "no").ToLower(), SendIndividualMail = (sendMailParameter[0].SendIndividualMail ?? "no").ToLower(), BodyFormat = (sendMailParameter[0].BodyFormat ?? "text").ToLower().Trim() };
            }
            else
            {
                return new SendMailParameter() { SendMail = text.ToLower(), SendIndividualMail = "no", BodyFormat = "text" };
            }

        }

        /// <summary>
        /// Shape of one JSON element. Its keys, spaces included, come from these attributes rather
        /// than from the property names.
        /// </summary>
        public class SendMailParameter
        {
            [JsonProperty("Send Mail")]
            public string SendMail { get; set; }
            [JsonProperty("Send Individually")]
            public string SendIndividualMail { get; set;}
            [JsonProperty("Body Format")]
            public string BodyFormat { get; set; }
        }

    }


}
