/*
 * Helpers for showing and hiding a loading popup, zipping and unzipping folders, hashing a file
 * and encrypting strings. Utils works on the Rg.Plugins.Popup navigation stack. CryptoHelper turns
 * text into Base64 DES ciphertext and back with one static key and IV pair, so Decrypt only
 * reverses output that Encrypt made with that same pair.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FormatConvert_Mobile.Views;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    public static class Utils
    {
        /// <summary>
        /// Replaces any top popup with a fresh ProgressPage. Neither the pop nor the push is
        /// awaited, so the page is returned while its animation may still run, and callers get the
        /// page back to work with it directly.
        /// </summary>
        public static ProgressPage ShowLoading(string loadingText,bool bProgress = false)
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync(true);
            var popupPage = new ProgressPage();
            popupPage.IsProgress = bProgress;
            popupPage.SetText(loadingText);
            PopupNavigation.Instance.PushAsync(popupPage,true);
            return popupPage;
        }

        /// <summary>
        /// Pops only the top popup, whatever it is, and does nothing when the stack is empty.
        /// </summary>
        public static async Task HideLoading(bool bAnimate = true)
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                await PopupNavigation.Instance.PopAsync(bAnimate);
        }

        public static void UnZip(string zipFile, string destDir)
        {
            // ExtractToDirectory throws if an entry would overwrite an existing file in destDir.
            ZipFile.ExtractToDirectory(zipFile, destDir);
        }

        public static void Zip(string destDir,string zipFile)
        {
            // Deleted first because CreateFromDirectory throws when the archive file already
            // exists.
            if (File.Exists(zipFile))
                File.Delete(zipFile);
            ZipFile.CreateFromDirectory(destDir, zipFile);
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as 32 lowercase hex digits, two per byte from the x2
        /// format. Any failure, such as a missing file, is rethrown as a plain Exception carrying
        /// only the original message.
        /// </summary>
        public static String GetMD5FromFile(String fileName)
        {
            try
            {
                using FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }

    }

    public class CryptoHelper
    {
        private static byte[] deIV = System.Text.Encoding.UTF8.GetBytes("IV_PLACE");
        private static byte[] deKey = System.Text.Encoding.UTF8.GetBytes("KEYPLACE");

        /// <summary>
        /// 数据加密
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <returns></returns>
        public static string Encrypt(string encryptString)
        {
            return Encrypt(encryptString, deKey, deIV);
        }

        /// <summary>
        /// 数据加密 
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <param name="deKey">加密密钥,要求为8位,和解密密钥相同</param>
        /// <param name="deIV">加密IV,要求为8位,和解密IV相同</param>
        /// <returns></returns>
        private static string Encrypt(string encryptString, byte[] deKey, byte[] deIV)
        {
            // Decoding and re-encoding as UTF-8 gives back the same bytes for valid UTF-8 input.
            // DES needs exactly 8 key bytes and 8 IV bytes, otherwise creating the transform
            // fails.
            byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(deKey));
            byte[] rgbIV = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(deIV));
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(encryptString);
            using (var dcsp = new DESCryptoServiceProvider())
            {
                using (var mStream = new MemoryStream())
                {
                    // The provider's default CBC mode and PKCS7 padding round output up to whole
                    // 8-byte blocks: 5 input bytes give 8 cipher bytes and 12 Base64 characters,
                    // and 8 input bytes give 16 and 24.
                    using (var cStream = new CryptoStream(mStream, dcsp.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // Writes the final padded block into mStream; reading ToArray before this
                        // would miss it.
                        cStream.FlushFinalBlock();
                        return Convert.ToBase64String(mStream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// 数据解密
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <returns></returns>
        public static string Decrypt(string decryptString)
        {
            return Decrypt(decryptString, deKey, deIV);
        }

        /// <summary>
        ///  数据解密
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <param name="deKey">解密密钥,要求为8位,和加密密钥相同</param>
        /// <param name="deIV">解密IV,要求为8位,和加密IV相同</param>
        /// <returns></returns>
        private static string Decrypt(string decryptString, byte[] deKey, byte[] deIV)
        {
            byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(deKey));
            byte[] rgbIV = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(deIV));
            // Text that is not valid Base64 throws a FormatException here, and ciphertext made
            // with another key or IV usually fails on padding at FlushFinalBlock.
            byte[] inputByteArray = Convert.FromBase64String(decryptString);
            using (var dcsp = new DESCryptoServiceProvider())
            {
                using (var mStream = new MemoryStream())
                {
                    using (var cStream = new CryptoStream(mStream, dcsp.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        cStream.FlushFinalBlock();
                        return System.Text.Encoding.UTF8.GetString(mStream.ToArray());
                    }
                }
            }
        }
    }
}
