/*
 * Checks the round trip of LoginModel through login.xml, and the byte format of v_encoder and
 * v_decoder. Values must read back in the order they were written, and once a read runs past the
 * end, it and every later read give zero or empty.
 */
using System.IO;
using System.Reflection;
using LMaxFeeder;
using LMaxFeeder.Models;
using Xunit;

namespace LMaxFeeder.Tests
{
    public class LoginAndEncoderTests
    {
        [Fact]
        public void LoginSavedAndLoadedKeepsValuesAndHidesTypedText()
        {
            // Login and password are stored encoded, as the model expects, and are decoded again
            // after loading.
            var saved = new LoginModel
            {
                Login = LoginModel.Encode("trader7"),
                Password = LoginModel.Encode("s3cret-pw"),
                Ip = "127.0.0.1",
                Port = 5123
            };
            // Save writes login.xml beside the assembly, replacing any file an earlier run left
            // there.
            saved.Save();

            var loaded = LoginModel.Load();
            Assert.Equal("trader7", LoginModel.Decode(loaded.Login));
            Assert.Equal("s3cret-pw", LoginModel.Decode(loaded.Password));
            Assert.Equal("127.0.0.1", loaded.Ip);
            Assert.Equal(5123, loaded.Port);

            string folder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(LoginModel)).Location);
            string text = File.ReadAllText(Path.Combine(folder, "login.xml"));
            // Only the Base64 forms are written, so the typed text must not appear in the file.
            Assert.DoesNotContain("trader7", text);
            Assert.DoesNotContain("s3cret-pw", text);
            Assert.Equal("", LoginModel.Decode(null));
        }

        [Fact]
        public void EncoderValuesReadBackInOrder()
        {
            var e = new v_encoder();
            e.addByte(200);
            e.addInt(-7);
            e.addUInt(4000000000);
            e.addInt64(-9000000000L);
            e.addUInt64(18000000000000000000UL);
            e.addDouble(1.23456);
            e.addArray(new byte[] { 1, 2, 3 });
            e.addString("Grüße ✓");
            // A null string is written so the test can check that it reads back as an empty
            // string.
            e.addString(null);

            var d = new v_decoder(e.output().ToArray());
            Assert.Equal(200, d.readByte());
            Assert.Equal(-7, d.readInt());
            Assert.Equal(4000000000u, d.readUInt());
            Assert.Equal(-9000000000L, d.readInt64());
            Assert.Equal(18000000000000000000UL, d.readUInt64());
            Assert.Equal(1.23456, d.readDouble());
            Assert.Equal(new byte[] { 1, 2, 3 }, d.readArray());
            // Text with characters outside ASCII checks that multi-byte UTF-8 characters survive
            // the round trip.
            Assert.Equal("Grüße ✓", d.readString());
            Assert.Equal("", d.readString());
        }

        [Fact]
        public void ShortReadGivesZeroAndEveryLaterReadToo()
        {
            var e = new v_encoder();
            e.addInt(5);
            e.addByte(9);

            // One byte is left where a double needs eight: the read fails, and the byte that is
            // there is not read afterwards either.
            var d = new v_decoder(e.output().ToArray());
            Assert.Equal(5, d.readInt());
            Assert.Equal(0, d.readDouble());
            Assert.Equal(0, d.readByte());
            Assert.Equal("", d.readString());
        }
    }
}
