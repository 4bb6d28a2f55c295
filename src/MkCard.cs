/*
 * Builds the card contents in a target folder from a source folder and a device definition fetched
 * from the cloud. One instance is used in a fixed order. Prepare records the target path,
 * credentials fetches and verifies the device, and Content copies the source files. Configuration
 * then fills the default_def.tag template and writes it, along with the copied fwupdt.tag and
 * setup.tag, AES-encrypted. Encryption pads the text with 0xFF to whole 16-byte blocks and
 * encrypts it block by block.
 */
using it.seneca.cloud.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace My3SCD
{
    /// <summary>
    /// APN settings from the window. An empty or null Apn makes Configuration drop the APN
    /// credential lines from the template.
    /// </summary>
    public struct ApnInfo
    {
        public string Apn;
        public string Username;
        public string Password;
    }

    class MkCard
    {
        public static readonly byte[] _aes_key_factory = new byte[]
            {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
        Setup setup;
        string source;

        DefFile device;
        string path;

        public MkCard(string source)
        {
            setup = new Setup();
            this.source = source;
        }

        /// <summary>
        /// Setup throws when the cloud reports failure. This method throws unless the typed code
        /// passes DefFile.Verify. Configuration reads the device stored here.
        /// </summary>
        public void credentials(string username, string password, string imei, string code)
        {
            device = setup.Credentials(username, password, imei);
            if (!device.Verify(code))
                throw new Exception("Invalid activation code!");
        }

        public void Prepare(string path)
        {
            // Creates the folder if it is missing and records it; every later step writes into
            // this path.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            this.path = path;
        }

        public void Content()
        {
            var files = Directory.GetFiles(source);
            foreach (var file in files)
            {
                var f = new FileInfo(file);

                // default_def.tag is left out because it is only a template; Configuration writes
                // its filled, encrypted form as def.tag. Only top-level files are copied, and
                // File.Copy throws if a file with the same name already exists in the target.
                if (f.Name != "default_def.tag")
                    File.Copy(file, Path.Combine(path, f.Name));
            }
        }

        /// <summary>
        /// Converts the text to UTF-8, rounds its length up to whole 16-byte blocks filled with
        /// 0xFF, and encrypts the result. For example, 20 bytes give n = 2 blocks and a 32-byte
        /// buffer whose last 12 bytes are 0xFF. Exactly 32 bytes give 2 blocks with no filler, and
        /// empty text gives a zero-length file.
        /// </summary>
        void saveFileEncrypt(string filename, string Template, byte[] aeskey)
        {
            var plain = Encoding.UTF8.GetBytes(Template);

            var pt_len = plain.Length;
            int pt_idx;

            var iv = new byte[16];
            for (pt_idx = 0; pt_idx < 16; pt_idx++)
                iv[pt_idx] = 0x02;

            int n = pt_len / 16;
            if ((pt_len % 16) != 0)
                n++;

            int n_el = n;
            n *= 16;

            var rxbuf = new byte[n];

            for (pt_idx = 0; pt_idx < n; pt_idx++)
                rxbuf[pt_idx] = 0xFF;

            for (pt_idx = 0; pt_idx < pt_len; pt_idx++)
                rxbuf[pt_idx] = plain[pt_idx];

            var textResult = new byte[n];

            for (int i = 0; i < n_el; i++)
            {
                var vector = new byte[16];
                for (int j = 0; j < 16; j++)
                    vector[j] = rxbuf[i * 16 + j];

                // Each block goes through Encrypt on its own, and its 16 output bytes land at the
                // same offset, so the file length always equals the padded length.
                var value = AesEncryption.Encrypt(vector, aeskey, iv);
                for (int j = 0; j < 16; j++)
                    textResult[i * 16 + j] = value[j];
            }

            File.WriteAllBytes(Path.Combine(path, filename), textResult);
        }

        void saveFileEncryptBytes(string filename, byte[] txbuf, byte[] aeskey)
        {
            var pt_len = txbuf.Length;
            int pt_idx;

            var iv = new byte[16];
            for (pt_idx = 0; pt_idx < 16; pt_idx++)
                iv[pt_idx] = 0x02;

            int n = pt_len / 16;
            if ((pt_len % 16) != 0)
                n++;

            int n_el = n;
            n *= 16;

            var rxbuf = new byte[n];

            for (pt_idx = 0; pt_idx < n; pt_idx++)
                rxbuf[pt_idx] = 0xFF;

            for (pt_idx = 0; pt_idx < pt_len; pt_idx++)
                rxbuf[pt_idx] = txbuf[pt_idx];

            var textResult = new byte[n];

            for (int i = 0; i < n_el; i++)
            {
                var vector = new byte[16];
                for (int j = 0; j < 16; j++)
                    vector[j] = rxbuf[i * 16 + j];

                var value = AesEncryption.Encrypt(vector, aeskey, iv);
                for (int j = 0; j < 16; j++)
                    textResult[i * 16 + j] = value[j];
            }

            File.WriteAllBytes(Path.Combine(path, filename), textResult);
        }

        public void Configuration(ApnInfo apnInfo, byte[] aeskey)
        {
            var template = File.ReadAllText(Path.Combine(source, "default_def.tag"));

            template = template.Replace("{APP}", device.Name);

            template = template.Replace("{HTTP-PORT}", device.HttpPort.ToString());
            template = template.Replace("{HTTP-SERVER}", device.HttpServer);
            template = template.Replace("{HTTP-PATH}", device.HttpPath);

            template = template.Replace("{MQTT-PORT}", device.MqttPort.ToString());
            template = template.Replace("{MQTT-SERVER}", device.MqttServer);
            template = template.Replace("{MQTT-USERNAME}", device.Username);
            template = template.Replace("{MQTT-PASSWORD}", device.Password);

            template = template.Replace("{APN-MODE}", string.IsNullOrEmpty(apnInfo.Apn) ? "0x20" : "0x00");
            // The APN credential lines are removed only when they appear exactly in this form,
            // starting with '#' and ending in CRLF. When an APN is given, the placeholders are
            // filled instead.
            if (string.IsNullOrEmpty(apnInfo.Apn))
            {
                template = template.Replace("{APN}", "");
                template = template.Replace("#cfg.gsm.apn.username=\"{APN-USERNAME}\"\r\n", "");
                template = template.Replace("#cfg.gsm.apn.password=\"{APN-PASSWORD}\"\r\n", "");
            }
            else
            {
                template = template.Replace("{APN}", apnInfo.Apn);
                template = template.Replace("{APN-USERNAME}", apnInfo.Username);
                template = template.Replace("{APN-PASSWORD}", apnInfo.Password);
            }

            saveFileEncrypt(Path.Combine(path, "def.tag"), template, aeskey);

            // fwupdt.tag and setup.tag are read from the target folder, so Content must have
            // copied them first. Each one is then overwritten with its encrypted form.
            var fwupdt_template = File.ReadAllText(Path.Combine(path, "fwupdt.tag"));
            saveFileEncrypt(Path.Combine(path, "fwupdt.tag"), fwupdt_template, aeskey);

            var setup_template = File.ReadAllText(Path.Combine(path, "setup.tag"));
            saveFileEncrypt(Path.Combine(path, "setup.tag"), setup_template, aeskey);
        }



        public class AesEncryption
        {
            public static byte[] Encrypt(byte[] plainBytes, byte[] key, byte[] iv)
            {
                // Padding is None because the callers here always pass whole 16-byte blocks. Each
                // call uses the default CBC mode on a single block.
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Padding = PaddingMode.None;

                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (var memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            cryptoStream.Write(plainBytes, 0, plainBytes.Length);

                        // The CryptoStream is disposed before ToArray, which flushes the final
                        // block into memoryStream.
                        return memoryStream.ToArray();
                    }
                }
            }

            public static byte[] Decrypt(byte[] ciphertext, byte[] key, byte[] iv)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;

                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (MemoryStream ms = new MemoryStream(ciphertext))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var result = new MemoryStream())
                    {
                        cs.CopyTo(result);
                        return result.ToArray();
                    }
                }
            }
        }
    }
}
