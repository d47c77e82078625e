// Stand-in for Mono.Android's Android.Nfc: the NDEF intent names and NDEF messages/records a scanned tag
// carries (the device builds them: NdefRecord.CreateTextRecord + an NDEF_DISCOVERED intent).
namespace Android.Nfc
{
    using System.Linq;
    using System.Text;
    using Android.OS;

    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

        private NfcAdapter() { }
    }

    public sealed class NdefMessage : Java.Lang.Object, IParcelable
    {
        private readonly NdefRecord[] records;

        public NdefMessage(NdefRecord[] records) { this.records = records.ToArray(); }

        public NdefRecord[] GetRecords() => this.records.ToArray();
    }

    public sealed class NdefRecord : Java.Lang.Object, IParcelable
    {
        private readonly byte[] payload;

        private NdefRecord(byte[] payload)
        {
            this.payload = payload;
        }

        /// <summary>An NDEF Text record: status byte (language-code length, UTF-8), language code, text.</summary>
        public static NdefRecord CreateTextRecord(string languageCode, string text)
        {
            byte[] language = Encoding.ASCII.GetBytes(languageCode ?? "en");
            byte[] body = Encoding.UTF8.GetBytes(text);
            return new NdefRecord(new[] { (byte)(language.Length & 63) }.Concat(language).Concat(body).ToArray());
        }

        public byte[] GetPayload() => this.payload.ToArray();
    }
}
