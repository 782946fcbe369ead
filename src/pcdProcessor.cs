/*
 * Converts a parsed image file into a colour-managed JPEG or TIFF file beside the source, and
 * keeps the encoded bytes in a MemoryStream for display. setParameters stores the user's choices,
 * parseFile hands the file to the native decoder, and processImage reads the pixels, picks input
 * and output ICC profiles, adds a watermark when unlicensed, attaches metadata, encodes, and
 * writes the file. The decoder handle, the pixel buffer and the output stream persist between
 * calls, so processImage can run first on a worker thread and then again on the UI thread with the
 * same pixels. metaDataCollection exposes the decoder's metadata for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pcdMagic
{
    internal class pcdProcessor
    {
        public enum ScannerSelection
        {
            kAutoScanner,
            k2000Scanner,
            k4000Scanner
        }

        public enum FilmSelection
        {
            kAutoFilm,
            kGenericFilm,
            kNegativeFilm,
            kE6Film,
            kK14Film
        }

        /// <summary>
        /// Native decoder handle from pcdDecode_Create, owned by this object and released in the
        /// finalizer.
        /// </summary>
        IntPtr decoder;
        pcdDecodeWrap decode;
        public bool parseResult;
        string fileName;
        bool doTIFF;
        int scanSelect;
        int filmSelect;
        int sizeSelect;
        /// <summary>
        /// Encoded output of the last successful processImage; null before that or after
        /// closeProcessedBitMap.
        /// </summary>
        MemoryStream stream;
        public string errorString;
        public string diagnosticString;
        /// <summary>
        /// RGB pixels read from the decoder; it's kept until a stream exists, so a retry of
        /// processImage reuses them instead of reading them again.
        /// </summary>
        byte[] data;

        /// <summary>
        /// Cleared after an encode failure; from then on worker-thread calls to processImage return
        /// at once and only UI-thread calls do work.
        /// </summary>
        bool doThreaded = true;

        public pcdProcessor()
            : base()
        {
            decoder = IntPtr.Zero;
            decode = null;
            stream = null;
            errorString = null;
            doThreaded = true;
            decode = new pcdDecodeWrap();
            decoder = pcdDecodeWrap.pcdDecode_Create();
        }

        /// <summary>
        /// Releases the native handle and any output stream when the garbage collector finalizes
        /// this object; no other member deletes the handle.
        /// </summary>
        ~pcdProcessor()
        {
            if (decode != null && decoder != IntPtr.Zero)
            {
                pcdDecodeWrap.pcdDecode_Delete(decoder);
            }

            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        /// <summary>
        /// Wraps one ICC profile, loaded from the given pack URI, in the one-item collection form
        /// that BitmapFrame.Create and the indexing in processImage use.
        /// </summary>
        private ReadOnlyCollection<ColorContext> profileCollection(Uri theURI)
        {
            ColorContext theProfile = new ColorContext(theURI);

            return new ReadOnlyCollection<ColorContext>(new List<ColorContext>() { { theProfile } });
        }

        /// <summary>
        /// Passes the file and an optional INFO.IC path to the decoder and records the result in
        /// parseResult and errorString. The size number is capped at 5, and at 4 when no INFO.IC
        /// exists, so a sizeSelect of 7 becomes 5 and then 4 without the file. Licensed runs set
        /// interpolation 2, others 1.
        /// </summary>
        public void parseFile(string file, bool isValidLicense)
        {
            string ipe_file = null;

            // Drops pixels from any earlier file, so processImage reads them anew for this one.
            data = null;

            uint sNum = (uint)(sizeSelect > 5 ? 5 : sizeSelect);


            if (isValidLicense)
            {
                pcdDecodeWrap.setInterpolation_dll(decoder, 2);
            }
            else
            {
                pcdDecodeWrap.setInterpolation_dll(decoder, 1);
            }

            try
            {
                // For a file such as D:\DISC\IMAGES\IMG0001.PCD this builds
                // D:\DISC\IPE\IMG0001\64BASE\INFO.IC: two folders up, then the IPE subfolder named
                // after the file.
                ipe_file = Directory.GetParent(Path.GetDirectoryName(file)).FullName;
                ipe_file = Path.Combine(ipe_file, "IPE", Path.GetFileNameWithoutExtension(file));
                ipe_file = Path.Combine(ipe_file, "64BASE", "INFO.IC");
            }
            catch (ArgumentNullException)
            {
                ipe_file = null;
            }
            catch (ArgumentException)
            {
                ipe_file = null;
            }
            catch (Exception e)
            {
                // Any other failure is shown; ipe_file keeps whatever path was built so far and
                // still has to pass the existence check below.
                MessageBox.Show(e.Message.ToString(), "pcdMagic Error");
            }

            if (ipe_file != null)
            {
                if (!File.Exists(ipe_file))
                {
                    ipe_file = null;
                }
            }
            if (ipe_file == null)
            {
                sNum = sNum > 4 ? (uint)4 : sNum;
            }

            parseResult = pcdDecodeWrap.parseFile_dll(decoder, file, ipe_file, sNum);
            // fileName is stored only on success; processImage uses it to name the output file and
            // for metadata.
            if (parseResult)
            {
                fileName = file;
                pcdDecodeWrap.postParse_dll(decoder);
                pcdDecodeWrap.setColorSpace_dll(decoder, 0);
            }

            // The error text is read even on success, where pcdMagicImage shows any non-empty text
            // as a warning.
            System.Text.StringBuilder description = new System.Text.StringBuilder(256);
            pcdDecodeWrap.copyErrorString_dll(decoder, description);
            errorString = description.ToString();
        }

        public string getMetadataValue(int metaSelect)
        {
            System.Text.StringBuilder description = new System.Text.StringBuilder(256);
            System.Text.StringBuilder value = new System.Text.StringBuilder(256);

            // Without a successful parse the decoder isn't asked, and an empty string is returned.
            if (parseResult)
            {
                pcdDecodeWrap.getMetadata_dll(decoder, metaSelect, description, value);
            }

            return value.ToString();
        }

        /// <summary>
        /// Sets the four values that processImage and parseFile read; a zero scanSelect or
        /// filmSelect means auto-detect.
        /// </summary>
        public void setParameters(bool _doTIFF, int _scanSelect, int _filmSelect, int _sizeSelect)
        {
            doTIFF = _doTIFF;
            scanSelect = _scanSelect;
            filmSelect = _filmSelect;
            sizeSelect = _sizeSelect;
        }

        public BitmapSource AddWatermark(BitmapSource image, string watermarkText)
        {
            // accurately measure at a large size
            double fontSize = 1024;
            // Measured at size 1024 first, so the halving loop below only ever shrinks the text.
            var fText = new FormattedText(
              watermarkText,
              System.Globalization.CultureInfo.InvariantCulture,
              FlowDirection.LeftToRight,
              new Typeface("Segoe UI"),
              fontSize,
              Brushes.BlanchedAlmond);
            fText.TextAlignment = TextAlignment.Center;

            // scale the font down until it fits with some margin
            while (fText.Width > image.Width * 0.8 && fontSize > 6)
            {
                fontSize = fontSize / 2;
                fText.SetFontSize(fontSize);
            }

            // draw it centered
            double y = image.Height / 2 - fText.Height / 2;
            // With centred alignment the drawing point marks the text's horizontal centre, so x is
            // half the image width.
            double x = image.Width / 2;
            if (fText.TextAlignment != TextAlignment.Center)
                x -= fText.Width / 2;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(image, new Rect(0, 0, image.Width, image.Height));
                // Pushed after the image is drawn, so only the text is drawn at 40% opacity.
                dc.PushOpacity(0.4);
                dc.DrawText(fText, new Point(x, y));
            }

            // return updated image
            try
            {
                // Rendered at the source's pixel size and DPI; if that fails, the image is
                // returned without a mark.
                RenderTargetBitmap bmpTarget = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, image.DpiX, image.DpiY, PixelFormats.Default);
                bmpTarget.Render(dv);
                return bmpTarget;
            }
            catch { }
            return image;
        }

        /// <summary>
        /// Builds the output image and file from the parsed decoder. A worker-thread call returns
        /// at once after an earlier encode failure. diagnosticString records the last stage
        /// reached, and errorString gets the message of any encode failure. On success the stream
        /// holds the encoded bytes and the pixel buffer is released.
        /// </summary>
        public void processImage(bool onUIThread)
        {
            if (!doThreaded && !onUIThread)
            {
                // never run onn worker thread if there has been an issue
                return;
            }

            if (parseResult)
            {
                int width = pcdDecodeWrap.getWidth_dll(decoder);
                int height = pcdDecodeWrap.getHeight_dll(decoder);


                diagnosticString = "Image initialization; ";

                if (data == null)
                {
                    // Three bytes per pixel, so a 768×512 image takes 1,179,648 bytes.
                    data = new byte[width * height * 3];

                    pcdDecodeWrap.populateUInt8RGBBuffers_dll(decoder, data);
                }

                PixelFormat sourceFormat = PixelFormats.Rgb24; // 24 bit, as we produce 8 bit but don't have a 48 bit profile

                // Bytes per row, rounded up to whole bytes: a width of 768 gives (18432 + 7) / 8 =
                // 2304.
                int rawStride = (width * 24 + 7) / 8;

                System.Text.StringBuilder description = new System.Text.StringBuilder(256);
                System.Text.StringBuilder value = new System.Text.StringBuilder(256);

                pcdDecodeWrap.getMetadata_dll(decoder, 7, description, value);

                // Auto scanner: a metadata entry 7 value containing "4" selects k4000Scanner (2),
                // anything else k2000Scanner (1). The result is stored, so later calls reuse it
                // until setParameters runs again.
                if (scanSelect == 0)
                {
                    if (value.ToString().Contains("4"))
                    {
                        scanSelect = 2;
                    }
                    else
                    {
                        scanSelect = 1;
                    }
                }

                // get film type and edition
                pcdDecodeWrap.getMetadata_dll(decoder, 4, description, value);
                System.Text.StringBuilder value2 = new System.Text.StringBuilder(256);
                pcdDecodeWrap.getMetadata_dll(decoder, 16, description, value2);

                // Auto film: reversal film is split into K14 or E6 by the film name, negative
                // maps to the negative profile, anything else to the generic one.
                if (filmSelect == 0)
                {
                    if (value.ToString().Equals("color reversal"))
                    {
                        if (value2.ToString().Contains("KODAK 4050 K14") || value2.ToString().Contains("KODAK UNIVERSAL K14"))
                        {
                            filmSelect = 4;
                        }
                        else
                        {
                            filmSelect = 3;
                        }
                    }
                    else if (value.ToString().Equals("color negative"))
                    {
                        filmSelect = 2;
                    }
                    else
                    {
                        filmSelect = 1;
                    }
                }

                // Create color profile

                ReadOnlyCollection<ColorContext> colorsInProfiles = null;
                switch (filmSelect)
                {
                    case (int)FilmSelection.kAutoFilm:
                        colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagicXn.icc"));
                        break;
                    case (int)FilmSelection.kGenericFilm:
                        colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagicXg.icc"));
                        break;
                    case (int)FilmSelection.kNegativeFilm:
                        colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagicXn.icc"));
                        break;
                    case (int)FilmSelection.kE6Film:
                        // For E6 and K14 film a scanSelect of 1 picks one profile of each pair and
                        // any other value picks the other.
                        if (scanSelect == 1)
                        {
                            colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagic2e.icc"));
                            break;
                        }
                        colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagic4e.icc"));
                        break;
                    case (int)FilmSelection.kK14Film:
                        if (scanSelect == 1)
                        {
                            colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagic2k.icc"));
                            break;
                        }
                        colorsInProfiles = profileCollection(new Uri("pack://application:,,,/PCDMagic4k.icc"));
                        break;
                }

                // Set output profile
                diagnosticString = "Profile collection; ";
                ReadOnlyCollection<ColorContext> colorsOutProfiles;
                // The output profile is also embedded in the frame below, so the written file
                // carries ProPhoto for TIFF or sRGB for JPEG.
                if (doTIFF)
                {
                    colorsOutProfiles = profileCollection(new Uri("pack://application:,,,/ProPhoto.icc"));
                }
                else
                {
                    colorsOutProfiles = profileCollection(new Uri("pack://application:,,,/sRGB.icm"));
                }

                diagnosticString = "Bitmapsource create; ";

                // Wraps the raw RGB buffer at 96 DPI with no palette.
                BitmapSource buffer0 = BitmapSource.Create(width, height, 96, 96, sourceFormat, null, data, rawStride);

                if (!CryptoFactory.Instance.isValidLicence())
                {
                    // The mark is added before colour conversion, so it passes through the same
                    // profiles as the photo.
                    buffer0 = AddWatermark(buffer0, "pcdMagic" + Environment.NewLine + "Trial");
                }

                diagnosticString = "ColorConvertedBitmap create; ";

                ColorConvertedBitmap buffer1 = new ColorConvertedBitmap(buffer0, colorsInProfiles[0], colorsOutProfiles[0], PixelFormats.Rgb24);

                // Collect metadata

                diagnosticString = "Metadata create; ";

                BitmapMetadata metaData = null;

                try
                {
                    // The container name matches the encoder chosen below, so the metadata can be
                    // written into that format.
                    metaData = new BitmapMetadata(doTIFF ? "tiff" : "jpg");

                    metaData.ApplicationName = "pcdMagic V1.1";
                    metaData.CameraManufacturer = getMetadataValue(12);
                    metaData.CameraModel = getMetadataValue(7);
                    metaData.Comment = getMetadataValue(16) + " " + getMetadataValue(15) + " " + getMetadataValue(13);
                    metaData.Copyright = getMetadataValue(17);
                    metaData.Keywords = new ReadOnlyCollection<string>(new List<string>() { { "Photo CD" }, { Path.GetFileName(fileName) }, { getMetadataValue(16) } });
                    metaData.Subject = Path.GetFileName(fileName);
                    metaData.Title = Path.GetFileName(fileName);

                    // Copy taken before any date is set, so a date failure falls back to metadata
                    // with none of the date fields.
                    BitmapMetadata savedMetaData = metaData.Clone();

                    try
                    {
                        // The result is read as whole seconds, at 10,000,000 ticks each, from the
                        // start of year one and then moved forward 1969 years; a value of 86,400
                        // lands one day after that moved start.
                        DateTime theTime = new DateTime((long)pcdDecodeWrap.digitisationTime_dll(decoder) * 10000000, DateTimeKind.Utc);
                        theTime = theTime.AddYears(1969);
                        DateTimeOffset theOffset = new DateTimeOffset(theTime);
                        metaData.DateTaken = theOffset.ToString();
                        metaData.SetQuery(doTIFF ? "/ifd/xmp/MicrosoftPhoto:DateAcquired" : "/xmp/MicrosoftPhoto:DateAcquired", XmlConvert.ToString(theOffset));
                    }
                    catch
                    {
                        diagnosticString += "metadata datefail; ";
                        metaData = savedMetaData;
                    }
                }
                catch
                {
                    // metaData keeps whatever was set before the failure, or stays null if its
                    // constructor threw.
                    diagnosticString += "metadata general fail; ";
                }

                try
                {
                    // Encode JPEG/TIFF

                    BitmapFrame frame0 = null;

                    try
                    {
                        // If the frame can't take this metadata, it's built again below without
                        // any, so the image is still encoded.
                        frame0 = BitmapFrame.Create(buffer1, null, metaData, colorsOutProfiles);
                    }
                    catch
                    {
                        diagnosticString += "BitmapFrame with metadata fail; ";
                        frame0 = null;
                    }

                    if (frame0 == null)
                    {
                        diagnosticString += "BitmapFrame without metadata start; ";

                        frame0 = BitmapFrame.Create(buffer1, null, null, colorsOutProfiles);
                    }

                    // Releases the previous output before a new stream replaces it.
                    closeProcessedBitMap();

                    stream = new MemoryStream();

                    if (doTIFF)
                    {
                        diagnosticString += "Encoder create; ";
                        TiffBitmapEncoder encoder0 = new TiffBitmapEncoder();

                        encoder0.Frames.Add(frame0);

                        encoder0.Save(stream);
                    }
                    else
                    {
                        diagnosticString += "Encoder create; ";

                        JpegBitmapEncoder encoder0 = new JpegBitmapEncoder();

                        encoder0.FlipHorizontal = false;
                        encoder0.FlipVertical = false;

                        encoder0.QualityLevel = 100;    // 100% quality
                        encoder0.Rotation = Rotation.Rotate0;

                        encoder0.Frames.Add(frame0);

                        encoder0.Save(stream);
                    }

                    // Save to File
                    diagnosticString += "File create; ";

                    // Written next to the source with its extension changed, so IMG0001.PCD
                    // becomes IMG0001.jpg or IMG0001.tiff; FileMode.Create overwrites an existing
                    // file.
                    using (FileStream fs = new FileStream(Path.ChangeExtension(fileName, doTIFF ? ".tiff" : ".jpg"), FileMode.Create))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.CopyTo(fs);
                    }
                }
                catch (Exception e)
                {
                    // The message becomes errorString and the stream is dropped; with no stream,
                    // pcdMagicImage repeats the work on the UI thread, where doThreaded no longer
                    // matters.
                    errorString = e.Message.ToString();
                    diagnosticString += "General encode exception; ";
                    closeProcessedBitMap();
                    // don't thread in future as it's unreliable
                    doThreaded = false;
                }
            }
            else
            {
                // Without a parsed file, any old output is released, so the caller sees no bitmap.
                closeProcessedBitMap();
            }

            // free the source memory once a MemoryStream exists
            if (stream != null)
            {
                // Kept while no stream exists, so a UI-thread retry can use the same pixels.
                data = null;
            }
        }

        /// <summary>
        /// Null until an encode succeeds; the caller must rewind it before reading and may close it
        /// through closeProcessedBitMap.
        /// </summary>
        public MemoryStream getProcessedBitmap()
        {
            return stream;
        }

        public void closeProcessedBitMap()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        /// <summary>
        /// A description/value pair exposed as properties for display in the metadata page.
        /// </summary>
        public class metaDataItem
        {
            string itemDescription;
            string itemValue;

            public metaDataItem(string first, string last)
            {
                itemDescription = first;
                itemValue = last;
            }

            public string Description
            {
                get { return itemDescription; }
                set { itemDescription = value; }
            }

            public string Value
            {
                get { return itemValue; }
                set { itemValue = value; }
            }
        }

        public class metaDataList : ObservableCollection<metaDataItem>
        {
            /// <summary>
            /// Reads straight from the decoder: width and height first, then entries 0 to 19, so
            /// the list always holds 22 items.
            /// </summary>
            public metaDataList(IntPtr decoder)
            {
                this.Add(new metaDataItem("Image width", pcdDecodeWrap.getWidth_dll(decoder).ToString()));
                this.Add(new metaDataItem("Image height", pcdDecodeWrap.getHeight_dll(decoder).ToString()));
                for (int i = 0; i < 20; ++i)
                {
                    System.Text.StringBuilder description = new System.Text.StringBuilder(256);
                    System.Text.StringBuilder value = new System.Text.StringBuilder(256);
                    pcdDecodeWrap.getMetadata_dll(decoder, i, description, value);
                    this.Add(new metaDataItem(description.ToString(), value.ToString()));
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call, built without checking parseResult.
        /// </summary>
        public object metaDataCollection()
        {
            return new metaDataList(decoder);
        }
    }
}
