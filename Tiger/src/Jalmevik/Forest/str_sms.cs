/*
 * Holds a mobile number and the message content to send.
 */
namespace Jalmevik.Forest
{
    public class str_sms
    {
        public string Mobile = string.Empty;

        public string Content = string.Empty;
    }
}
