/*
 * Tests the native Photo CD decoder through the pcdDecodeWrap calls. xUnit builds a new instance
 * for each test, so each test gets its own decoder handle, and Dispose frees it afterwards. Parse
 * runs the steps in a fixed order: parse the file, then post-parse and set the colour space only
 * if parsing succeeded, then always read back the error text. The tests write a synthetic file
 * with PhotoCdFile, parse it and then check its size, its pixels, its warnings and errors, and its
 * metadata items.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace pcdMagic.Tests
{
    /// <summary>
    /// pcdProcessor's own methods also use WPF, which doesn't load under Mono, so these tests make
    /// the same calls to the decoder as pcdProcessor.parseFile does.
    /// </summary>
    public class DecoderTests : IDisposable
    {
        /// <summary>
        /// Created when the field is initialised and released in Dispose. A second Parse on the
        /// same handle replaces the earlier result, as the last test relies on.
        /// </summary>
        private readonly IntPtr decoder = pcdDecodeWrap.pcdDecode_Create();
        /// <summary>
        /// The decoder's message from the latest Parse. It is the empty string after a clean parse
        /// and still holds a warning when the parse succeeds.
        /// </summary>
        private string errorString;

        public void Dispose()
        {
            pcdDecodeWrap.pcdDecode_Delete(decoder);
        }

        private bool Parse(string file, uint sNum)
        {
            // sNum picks the image size: 0 gives the 192×128 image, and 4 asks for more than the
            // file holds.
            bool parseResult = pcdDecodeWrap.parseFile_dll(decoder, file, null, sNum);
            // A failed parse skips both follow-up calls, but its error text is still read below.
            if (parseResult)
            {
                pcdDecodeWrap.postParse_dll(decoder);
                pcdDecodeWrap.setColorSpace_dll(decoder, 0);
            }
            // The decoder writes its message into this buffer, which has room for 256 characters.
            StringBuilder description = new StringBuilder(256);
            pcdDecodeWrap.copyErrorString_dll(decoder, description);
            errorString = description.ToString();
            return parseResult;
        }

        private string Item(int select)
        {
            // Items 0 and 1 are width and height (see the size test), so Item(0) is the first
            // header field after them.
            return new pcdProcessor.metaDataList(decoder)[select + 2].Value;
        }

        [Fact]
        public void DecodesTheAskedSizeToRgbRowByRow()
        {
            string file = PhotoCdFile.Write();
            Assert.True(Parse(file, 0));
            File.Delete(file);
            Assert.Equal("", errorString);
            int width = pcdDecodeWrap.getWidth_dll(decoder);
            int height = pcdDecodeWrap.getHeight_dll(decoder);
            Assert.Equal(192, width);
            Assert.Equal(128, height);

            // Packed RGB, three bytes per pixel: 192 × 128 × 3 = 73728 bytes.
            byte[] data = new byte[width * height * 3];
            pcdDecodeWrap.populateUInt8RGBBuffers_dll(decoder, data);
            // Top half grey, bottom half red.
            int top = (10 * width + 10) * 3;
            Assert.InRange(data[top], 90, 110);
            // The channel gaps from red add up to at most 6, so the pixel is grey.
            Assert.InRange(Math.Abs(data[top] - data[top + 1]) + Math.Abs(data[top] - data[top + 2]), 0, 6);
            // Row 118 lies in the red half: (118·192+10)·3 = 67998.
            int bottom = ((height - 10) * width + 10) * 3;
            Assert.True(data[bottom] > data[bottom + 1] + 60 && data[bottom] > data[bottom + 2] + 60);
        }

        [Fact]
        public void GivesNoMoreThanTheFileHoldsAndWarns()
        {
            string file = PhotoCdFile.Write();
            // The request is larger than Base. The parse still succeeds, gives the Base size and
            // leaves a warning in errorString.
            Assert.True(Parse(file, 4));
            File.Delete(file);
            Assert.Contains("no image larger than Base", errorString);
            pcdProcessor.metaDataList items = new pcdProcessor.metaDataList(decoder);
            Assert.Equal("768", items[0].Value);
            Assert.Equal("512", items[1].Value);
        }

        [Fact]
        public void RefusesMissingAndNonPhotoCdFiles()
        {
            // A random name in the temp folder that is never created.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.False(Parse(file, 0));
            Assert.Contains("Cannot open", errorString);

            // Zero bytes, with none of the header that PhotoCdFile writes.
            File.WriteAllBytes(file, new byte[0x4000]);
            Assert.False(Parse(file, 0));
            File.Delete(file);
            Assert.Contains("Not a Photo CD", errorString);
        }

        [Fact]
        public void ReadsTheHeaderFieldsAsItems()
        {
            // The callback's offsets are added to 0x800, where PhotoCdFile places the header.
            string file = PhotoCdFile.Write(h =>
            {
                h[0x800 + 7] = 1; h[0x800 + 8] = 2;
                h[0x800 + 16] = 60;                         // scanned 60 s after 1970
                h[0x800 + 21] = 1;                          // color reversal
                PhotoCdFile.SetText(h, 62, "PCD SCANNER 4045");
                PhotoCdFile.SetText(h, 112, "KODAK               ");
                // The bytes 0x12 and 0x05 show as "12.05", digit for digit.
                h[0x800 + 110] = 0x12; h[0x800 + 111] = 0x05;
                PhotoCdFile.SetText(h, 225, "SBA");
                // 333 is stored big-endian: 0x01, then 0x4D.
                h[0x800 + 325] = 333 >> 8; h[0x800 + 326] = 333 & 0xFF;
                h[0x800 + 331] = 1;
                h[0xE02] = 2 << 2;                          // holds 16Base
            });
            Assert.True(Parse(file, 0));

            // 22 items: width and height, then 20 header fields.
            Assert.Equal(22, new pcdProcessor.metaDataList(decoder).Count);
            Assert.Equal("1.2", Item(0));
            // 60 seconds after the epoch prints as 00:01:00 UTC; the raw count comes back from
            // digitisationTime_dll.
            Assert.Equal("1970-01-01 00:01:00 UTC", Item(2));
            Assert.Equal(60u, pcdDecodeWrap.digitisationTime_dll(decoder));
            Assert.Equal("color reversal", Item(4));
            Assert.Equal("PCD SCANNER 4045", Item(7));
            Assert.Equal("12.05 micrometres", Item(11));
            Assert.Equal("KODAK", Item(12));
            Assert.Equal("KODAK UNIVERSAL K14", Item(16));
            Assert.Equal("restrictions apply", Item(17));
            Assert.Equal("16Base", Item(19));

            // Without the scene balance signature its items are blank.
            byte[] bytes = File.ReadAllBytes(file);
            // Clearing the first byte of "SBA" breaks the signature before the same decoder parses
            // the file again.
            bytes[0x800 + 225] = 0;
            File.WriteAllBytes(file, bytes);
            Assert.True(Parse(file, 0));
            File.Delete(file);
            Assert.Equal("-", Item(16));
        }
    }
}
