/*
 * Checks the shared helpers directly against fixed expected values or round trips. It covers DES
 * string encryption with a default or given key, uppercase MD5 hex, random codes, the invoke XML
 * format, image scaling to JPEG, parsing tagged options into an ordered dictionary, and binary
 * serialization with and without compression. Two ZipHelp classes in different namespaces are held
 * to the same results.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VELBELIO.Tools;
using Xunit;

namespace VELBELIO.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void DesRoundTripsWithDefaultAndGivenKeyAndFailsWithNull()
        {
            // The one-argument overloads use a built-in key, and Chinese text must survive the
            // round trip.
            string enc = Encryption.DesEncrypt("你好 hello");
            Assert.NotEqual("你好 hello", enc);
            Assert.Equal("你好 hello", Encryption.DesDecrypt(enc));
            string enc2 = Encryption.DesEncrypt("hello", "key12345");
            // A different key gives different ciphertext, and only that key decrypts it.
            Assert.NotEqual(enc, enc2);
            Assert.Equal("hello", Encryption.DesDecrypt(enc2, "key12345"));
            // Failures come back as null, not as exceptions: a wrong key, input that is not
            // Base64, and encryption with a five-character key.
            Assert.Null(Encryption.DesDecrypt(enc2, "otherkey"));
            Assert.Null(Encryption.DesDecrypt("not base64!"));
            Assert.Null(Encryption.DesEncrypt("hello", "short"));
        }

        [Fact]
        public void Md5IsUpperHexAndRandomNumberIsEightDigitsOrCapitals()
        {
            // "abc" hashes to the standard MD5 test value, written in uppercase hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encryption.Encrypt("abc"));
            string r = Encryption.RandomNumber();
            // Exactly eight characters, each a digit or a capital letter.
            Assert.Matches("^[0-9A-Z]{8}$", r);
        }

        [Fact]
        public void FlashXmlEncodesAndParsesInvoke()
        {
            // The argument b<c checks that markup characters are escaped on encode and restored
            // when read through InnerText.
            string xml = FlashXML.EncodeInvoke("save", new List<string> { "a", "b<c" });
            Assert.Equal("save", FlashXML.FlashCallComand(xml));
            var nodes = FlashXML.FlshCallXmlNodeList(xml);
            Assert.Equal(2, nodes.Count);
            Assert.Equal("b<c", nodes[1].InnerText);
            // An empty string argument produces an empty arguments element, while a non-empty
            // string becomes one argument node.
            Assert.Equal("<invoke name=\"f\" returntype=\"xml\"><arguments /></invoke>", FlashXML.EncodeInvoke("f", ""));
            Assert.Equal("x", FlashXML.FlshCallXmlNodeList(FlashXML.EncodeInvoke("f", "x"))[0].InnerText);
            // StreamToFile writes the bytes to a new file and returns its path.
            string path = FlashXML.StreamToFile(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void ImgScalesToJpegAndReturnsBadInput()
        {
            byte[] png;
            using (var bmp = new Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // A 200x100 PNG comes back as a 64x64 JPEG, so the aspect ratio is not kept.
            byte[] jpg = Img.ImageCompress_64_64(png);
            using (var img = Image.FromStream(new MemoryStream(jpg)))
            {
                Assert.Equal(64, img.Width);
                Assert.Equal(64, img.Height);
                Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
            }
            byte[] bad = { 1, 2, 3 };
            // Input that is not an image comes back as the very same array object.
            Assert.Same(bad, Img.ImageCompress(bad, 10, 10));
        }

        [Fact]
        public void ResolveContentPairsSortsWithValuesAndSuffixesDuplicates()
        {
            string c = "<opt sort='A'>one</opt><opt sort='B'>two</opt><opt sort='A'>three</opt>";
            // Keys keep the order they were first seen. A repeated sort A is stored under "As",
            // with "s" appended.
            var d = ResolveHelper.ResolveContent(c, "opt");
            Assert.Equal(new[] { "A", "B", "As" }, new List<string>(d.Keys).ToArray());
            Assert.Equal("three", d["As"]);
            Assert.Empty(ResolveHelper.ResolveContent("", "opt"));
            // Values may span lines.
            Assert.Equal("two\nlines", ResolveHelper.ResolveContent("<opt sort='A'>two\nlines</opt><opt sort='B'>b</opt>", "opt")["A"]);

            var options = new Dictionary<string, string> { { "x", "1" }, { "y", "2" } };
            // Under 选择题 with an option map, the result has 2 entries instead of 3. Under 阅读题, or
            // with a null map, all 3 remain.
            Assert.Equal(2, ResolveHelper.ResolveContent(c, "opt", "选择题", options).Count);
            Assert.Equal(3, ResolveHelper.ResolveContent(c, "opt", "阅读题", options).Count);
            Assert.Equal(3, ResolveHelper.ResolveContent(c, "opt", "选择题", null).Count);
        }

        [Fact]
        public void SerializedAndZipHelpRoundTrip()
        {
            var list = new List<object> { 1, "二", 3.5 };
            // A list mixing int, string and double survives binary serialization.
            var back = (List<object>)Serialized.Deserialize(Serialized.Serialize(list));
            Assert.Equal(list, back);
            Assert.Equal(list, (List<object>)ZipHelp.DecompressionObject(ZipHelp.CompressionObject(list)));
            // CompressionObject(null) returns null.
            Assert.Null(ZipHelp.CompressionObject(null));
            var info = new VELBELIO.Msg.Information(VELBELIO.Msg.MessageEnum.Conn);
            info.Params.Add(new[] { "a" });
            // An Information whose parameter is a string array survives compression with its
            // contents intact.
            Assert.Equal("a", ((string[])((VELBELIO.Msg.Information)ZipHelp.DecompressionObject(ZipHelp.CompressionObject(info))).Params[0])[0]);
            // StringBuilder makes the compress-then-decompress chain throw SerializationException,
            // and the second ZipHelp class behaves the same.
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => ZipHelp.DecompressionObject(ZipHelp.CompressionObject(new System.Text.StringBuilder("x"))));
            Assert.Equal(list, (List<object>)VELBELIO.GARVEVAN.ZipHelp.DecompressionObject(VELBELIO.GARVEVAN.ZipHelp.CompressionObject(list)));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => VELBELIO.GARVEVAN.ZipHelp.DecompressionObject(VELBELIO.GARVEVAN.ZipHelp.CompressionObject(new System.Text.StringBuilder("x"))));
            // Bytes2Hex writes lowercase pairs. Hex2Bytes accepts either case, and a string of odd
            // length gives an empty array.
            Assert.Equal("00ff1a", ZipHelp.Bytes2Hex(new byte[] { 0, 255, 26 }));
            Assert.Equal(new byte[] { 0, 255, 26 }, ZipHelp.Hex2Bytes("00FF1a"));
            Assert.Empty(ZipHelp.Hex2Bytes("abc"));
        }
    }
}
