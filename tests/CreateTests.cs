using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace My3SCD
{
    public class CreateTests : IDisposable
    {
        /// <summary>
        /// Activation code for bob's device; its first five digits, 37518, match the last five
        /// digits of the IMEI passed with it in Create.
        /// </summary>
        private const string Code = "37518-P3N6W";
        /// <summary>
        /// The plain fwupdt.tag and setup.tag in this folder are what the decrypted copies must
        /// equal.
        /// </summary>
        private static readonly string source = Path.Combine(AppContext.BaseDirectory, "Content");
        /// <summary>
        /// A fresh GUID name per test instance keeps tests from seeing each other's output.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));

        public CreateTests()
        {
            CloudStandIn.Start();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Runs Create's steps as MainWindow.Run does.
        private byte[] Create(ApnInfo apn)
        {
            var card = new MkCard(source);
            card.Prepare(folder);
            card.credentials("bob@example.com", "bob-secret", "490154203237518", Code);
            card.Content();
            // A new Aes has a 256-bit default key size, so GenerateKey gives a random 32-byte key;
            // it is returned so the test can decrypt what Configuration wrote.
            var aes = System.Security.Cryptography.Aes.Create();
            aes.GenerateKey();
            var key = aes.Key;
            card.Configuration(apn, key);
            return key;
        }

        /// <summary>
        /// Each 16-byte block is decrypted on its own with the same IV of sixteen 0x02 bytes, not
        /// as one chain; a 48-byte file gives three calls whose results are joined in order.
        /// </summary>
        private static byte[] Decrypt(string file, byte[] key)
        {
            var cipher = File.ReadAllBytes(file);
            Assert.Equal(0, cipher.Length % 16);
            var iv = Enumerable.Repeat((byte)0x02, 16).ToArray();
            return Enumerable.Range(0, cipher.Length / 16)
                .SelectMany(i => MkCard.AesEncryption.Decrypt(cipher.Skip(i * 16).Take(16).ToArray(), key, iv)).ToArray();
        }

        private static string Text(byte[] plain)
        {
            // 0xFF never occurs in UTF-8, so the first 0xFF byte marks where the text ends and the
            // padding starts.
            var length = Array.IndexOf(plain, (byte)0xFF);
            if (length < 0)
                length = plain.Length;
            // Padding only fills out the last block: a 37-byte text in 48 bytes leaves 11 bytes of
            // 0xFF, and a text that fills whole blocks has no padding at all.
            Assert.All(plain.Skip(length), b => Assert.Equal(0xFF, b));
            Assert.True(plain.Length - length < 16);
            return Encoding.UTF8.GetString(plain, 0, length);
        }

        [Fact]
        public void Create_writes_the_encrypted_card_without_apn()
        {
            // An empty ApnInfo should give APN mode 0x20 with an empty name and no APN username or
            // password lines.
            var key = Create(new ApnInfo());

            // Exactly these three files must be written; sorting removes any dependence on the
            // order GetFiles returns.
            Assert.Equal(new[] { "def.tag", "fwupdt.tag", "setup.tag" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            var def = Text(Decrypt(Path.Combine(folder, "def.tag"), key));
            Assert.Contains("#cfg.app.uuid=\"c7e1f2a3-4b5d-4e6f-8a9b-0c1d2e3f4a5b\"\r\n", def);
            Assert.Contains("#cfg.http.server=\"iot.example.org\"\r\n#cfg.http.path=\"api/v1/program/c7e1f2a3-4b5d-4e6f-8a9b-0c1d2e3f4a5b/bob-dev1\"", def);
            Assert.Contains("#cfg.mqtt.port=\"1883\"\r\n#cfg.mqtt.server=\"broker.example.org\"\r\n#cfg.mqtt.username=\"bob-dev1\"\r\n#cfg.mqtt.password=\"t8Yk3v\"", def);
            Assert.Contains("#cfg.gsm.apn.mode=\"0x20\"\r\n#cfg.gsm.apn.name=\"\"\r\n", def);
            Assert.DoesNotContain("apn.username", def);
            Assert.DoesNotContain("apn.password", def);
            // No brace may be left anywhere in def.tag.
            Assert.DoesNotContain("{", def);
            // Apart from the encryption, the other two files are expected to equal their sources
            // byte for byte once decrypted.
            Assert.Equal(File.ReadAllText(Path.Combine(source, "fwupdt.tag")), Text(Decrypt(Path.Combine(folder, "fwupdt.tag"), key)));
            Assert.Equal(File.ReadAllText(Path.Combine(source, "setup.tag")), Text(Decrypt(Path.Combine(folder, "setup.tag"), key)));
        }

        [Fact]
        public void Create_with_apn_fills_its_settings()
        {
            var key = Create(new ApnInfo { Apn = "internet.example", Username = "apnuser", Password = "apnpass" });

            var def = Text(Decrypt(Path.Combine(folder, "def.tag"), key));
            // With an APN set, the mode becomes 0x00 and the name, username and password lines
            // follow in this order.
            Assert.Contains("#cfg.gsm.apn.mode=\"0x00\"\r\n#cfg.gsm.apn.name=\"internet.example\"\r\n#cfg.gsm.apn.username=\"apnuser\"\r\n#cfg.gsm.apn.password=\"apnpass\"\r\n", def);
            Assert.DoesNotContain("{", def);
        }
    }
}
