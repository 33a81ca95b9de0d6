/*
 * Turns a string into a 500 by 500 QR code image and returns its bytes, through one shared
 * instance reached via Current; on any failure it logs the exception, shows a message to the user
 * and returns null instead of throwing.
 */
using PublicUtility;
using ZXing;
using ZXing.QrCode;
using CaptureMe.Properties;
using System;

namespace CaptureMe.Utilities
{
    public class QRCodeManager
    {
        private static QRCodeManager Instance = new QRCodeManager();
        public static QRCodeManager Current { get { return Instance; } }
        private QRCodeManager() {}

        public byte[] Encode(string url)
        {
            try
            {
                var barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = BarcodeFormat.QR_CODE;
                barcodeWriter.Options = new QrCodeEncodingOptions {
                    Width = 500, Height = 500
                };
                var bitmap = barcodeWriter.Write(url);
                return bitmap.ToByte();
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to generate qrcode due to {0}.", ex);
                MessageManager.Current.Show(Resources.QRCodeFailed);
            }
            // Reached only after a caught failure, so callers must check for null.
            return null;
        }
    }
}
