using System;
using System.Runtime.Serialization;

namespace WcfRawDataReaderService
{
    /// <summary>
    /// An error or warning for the user, with an optional link to more help.
    /// </summary>
    [DataContract]
    public class ConversionDetailsMessage
    {
        public ConversionDetailsMessage(string text) : this(text, null) {}

        public ConversionDetailsMessage(string text, Tuple<Uri, string> link)
        {
            Text = text;
            if (link != null)
            {
                LinkUri = link.Item1;
                LinkText = link.Item2;
            }
        }

        [DataMember] public string Text { get; private set; }
        [DataMember] public Uri LinkUri { get; private set; }
        [DataMember] public string LinkText { get; private set; }
    }
}
