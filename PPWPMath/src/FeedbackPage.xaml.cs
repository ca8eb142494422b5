/*
 * Shows the last camera frame's region of interest and lets the user add a comment, then sends
 * both as feedback. On navigation the page takes the frame from MainPage's static fields,
 * preferring the recognition image over the original one. Send packs a JSON description, the full
 * frame and the cropped image into an in-memory zip and hands it to FeedbackUploader. A failure
 * raised at once, or one reported back from the upload, opens a dialog that can retry with the
 * same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Text;
using System.Reflection;
using Microsoft.Phone.Info;
using Newtonsoft.Json;
using SolnoDor;
using PPWPMath.Resources;


namespace PPWPMath
{
    public partial class FeedbackPage : PhoneApplicationPage
    {
        public FeedbackPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // The recognition frame wins over the original frame, the same order GetLastBitmap
            // uses. If neither frame exists, mImage keeps no source, so only a comment can be
            // sent.
            if (MainPage.LastRecognitionImage != null)
            {
                PaymentRecognizerImage src = MainPage.LastRecognitionImage;
                Rect roi = MainPage.LastRecognitionROI;
                SetImage(src.GetImageData(), src.GetImageWidth(), src.GetImageHeight(), src.GetImageChannels(), src.GetImageStride(), roi.Left, roi.Top, roi.Right, roi.Bottom);
            }
            else if (MainPage.LastOriginalImage != null)
            {
                PaymentRecognizerImage src = MainPage.LastOriginalImage;
                Rect roi = MainPage.LastOriginalROI;
                SetImage(src.GetImageData(), src.GetImageWidth(), src.GetImageHeight(), src.GetImageChannels(), src.GetImageStride(), roi.Left, roi.Top, roi.Right, roi.Bottom);
            }

            RefreshButtonStates();
        }

        private void RefreshButtonStates()
        {
            // Adding a comment only makes sense next to an image. Send needs either an image or a
            // non-blank comment.
            mButtonAddComment.Visibility = mImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
            mButtonSend.IsEnabled = mImage.Source != null || mComment.Text.Trim().Length > 0;
        }

        private void SetImage(byte[] buffer, int width, int height, int channels, int stride, double roiLeft, double roiTop, double roiRight, double roiBottom)
        {
            // ROI values are fractions that are scaled crosswise: left and right by the source
            // height, top and bottom by the source width. For example, width 640, height 480, left
            // 0.25, right 0.75, top 0.1 and bottom 0.5 give roiWidth 360-120=240, roiHeight
            // 320-64=256, srcRoiY 120 and srcRoiX 64.
            int roiWidth = (int)(roiRight * height) - (int)(roiLeft * height);
            int roiHeight = (int)(roiBottom * width) - (int)(roiTop * width);
            int srcRoiY = (int)(roiLeft * height);
            int srcRoiX = (int)(roiTop * width);

            WriteableBitmap bitmap = new WriteableBitmap(roiWidth, roiHeight);
            for (int y = srcRoiX; y < srcRoiX + roiHeight; ++y)
            {
                for (int x = srcRoiY; x < srcRoiY + roiWidth; ++x)
                {
                    int destOffset = (y - srcRoiX) * roiWidth + (x - srcRoiY);
                    // The source row is height-1-x and the source column is y. Each destination
                    // pixel therefore comes from a 90-degree turn of the source, with destination
                    // columns walking the source rows from the bottom up. Four bytes are read at
                    // each offset, in B, G, R, A order.
                    int srcOffset = (height - 1 - x) * width * channels + y * channels;
                    // When alpha is 128 or more, a<<24 exceeds int.MaxValue. The unchecked block
                    // lets the cast to int wrap instead of throwing in a checked build.
                    unchecked
                    {
                        uint b = buffer[srcOffset];
                        uint g = buffer[srcOffset + 1];
                        uint r = buffer[srcOffset + 2];
                        uint a = buffer[srcOffset + 3];
                        // The packed value has alpha in the top byte, then red, green and blue.
                        // This is the int layout that WriteableBitmap.Pixels holds.
                        bitmap.Pixels[destOffset] = (int)b | (int)(g << 8) | (int)(r << 16) | (int)(a << 24);
                    }
                }
            }
            mImage.Source = bitmap;
        }

        private void SetImage(byte[] buffer, int width, int height)
        {
            WriteableBitmap bitmap = new WriteableBitmap(width, height);
            // The raw bytes are copied straight into the int pixel array, with no reordering. The
            // buffer must therefore already be 4-byte pixels in the bitmap's layout and no longer
            // than width*height*4.
            Buffer.BlockCopy(buffer, 0, bitmap.Pixels, 0, buffer.Length);
            mImage.Source = bitmap;
        }


        private void Button_AddComment_Tap(object sender, GestureEventArgs e)
        {
            // This finds the comment box's offset from the top of the scroll content, so the panel
            // can scroll it into view before the keyboard takes focus.
            var transform = mComment.TransformToVisual(mScrollContainer);
            var point = transform.Transform(new Point(0, 0));
            mScrollPanel.ScrollToVerticalOffset(point.Y);
            mComment.Focus();
        }

        private void Button_Send_Tap(object sender, GestureEventArgs e)
        {
            // The full frame is rebuilt from the static image, while the ROI image is whatever
            // SetImage put on screen. The two are sent as separate zip entries.
            var bitmap = GetLastBitmap();
            var roibitmap = mImage.Source as WriteableBitmap;
            var comment = mComment.Text.Trim();

            if (bitmap == null && !comment.Any())
            {
                return;
            }

            try
            {
                // Errors thrown while building the request reach the catch below. Network errors
                // arrive later through the callback given to Submit. The page navigates back as
                // soon as the upload starts, without waiting for it to finish.
                SendFeedback(bitmap, roibitmap, comment);
                NavigationService.GoBack();
            }
            catch (Exception ex)
            {
                HandleSendException(ex, bitmap, roibitmap, comment);
            }
        }

        private static WriteableBitmap GetLastBitmap()
        {
            WriteableBitmap bitmap = null;
            if (MainPage.LastRecognitionImage != null)
            {
                PaymentRecognizerImage src = MainPage.LastRecognitionImage;
                // This copies the raw buffer without the rotation or crop that SetImage applies.
                // The JPEG shows the data in the buffer's own layout and size.
                bitmap = new WriteableBitmap(src.GetImageWidth(), src.GetImageHeight());
                var buffer = src.GetImageData();
                Buffer.BlockCopy(buffer, 0, bitmap.Pixels, 0, buffer.Length);
            }
            else if (MainPage.LastOriginalImage != null)
            {
                PaymentRecognizerImage src = MainPage.LastOriginalImage;
                bitmap = new WriteableBitmap(src.GetImageWidth(), src.GetImageHeight());
                var buffer = src.GetImageData();
                Buffer.BlockCopy(buffer, 0, bitmap.Pixels, 0, buffer.Length);
            }
            return bitmap;
        }

        private void SendFeedback(WriteableBitmap bitmap, WriteableBitmap roibitmap, string comment)
        {
            var uploader = new FeedbackUploader();
            uploader.Url = "http://support.mathapp.example/YOUR_APP_ID/upload";
            uploader.Parameters = new Dictionary<string, object>();

            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The value has the form "Name-major.minor.build", for example "PPWPMath-1.4.2".
            uploader.Parameters["build"] = String.Format("{0}-{1}.{2}.{3}", asm.GetName().Name, asm.GetName().Version.Major, asm.GetName().Version.Minor, asm.GetName().Version.Build);

            using (var outputMemStream = new MemoryStream())
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(outputMemStream))
                {
                    // ZIP deflate level 3 trades some size for speed. The JPEGs inside are already
                    // compressed.
                    zipStream.SetLevel(3); //0-9, 9 being the highest level of compression

                    string entryName; byte[] buffer;

                    entryName = "description.json";
                    var jsonString = PrepareJson(comment);
                    buffer = Encoding.UTF8.GetBytes(jsonString.ToString());
                    AddBufferFile(zipStream, entryName, buffer);

                    // The ROI image is added only when a full frame exists. A comment-only send
                    // carries just description.json.
                    if (bitmap != null)
                    {
                        using (var memStream = new MemoryStream())
                        {
                            // The JPEG is saved at full size with quality 100.
                            bitmap.SaveJpeg(memStream, bitmap.PixelWidth, bitmap.PixelHeight, 0, 100);
                            entryName = "fullimage.jpg";
                            buffer = memStream.ToArray();
                            AddBufferFile(zipStream, entryName, buffer);
                        }
                        if (roibitmap != null)
                        {
                            using (var memStream = new MemoryStream())
                            {
                                roibitmap.SaveJpeg(memStream, roibitmap.PixelWidth, roibitmap.PixelHeight, 0, 100);
                                entryName = "roiimage.jpg";
                                buffer = memStream.ToArray();
                                AddBufferFile(zipStream, entryName, buffer);
                            }
                        }
                    }
                }

                // The bytes are read after the zip stream's using block ends. Disposing it writes
                // the zip's closing directory, and MemoryStream.ToArray still works on a closed
                // stream.
                uploader.Parameters["zip"] = outputMemStream.ToArray();
            }

            // The callback runs HandleSendException with the same arguments, so a failed upload
            // offers the same retry dialog.
            uploader.Submit((Exception ex) => HandleSendException(ex, bitmap, roibitmap, comment));
        }

        private void HandleSendException(Exception ex, WriteableBitmap bitmap, WriteableBitmap roibitmap, string comment)
        {
            var msgBox = new CustomMessageBox()
            {
                Caption = "Could not send feedback",
                Message = "Please make sure you have a working Internet connection and try again.",
                LeftButtonContent = "Retry Now",
                RightButtonContent = "Ok"
            };
            // Only the left button retries. A retry that fails at once reopens this dialog through
            // the catch, and one that fails later reopens it through the upload callback. The
            // dialog can repeat until the user picks Ok or dismisses it.
            msgBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        try
                        {
                            SendFeedback(bitmap, roibitmap, comment);
                        }
                        catch (Exception ex2)
                        {
                            HandleSendException(ex2, bitmap, roibitmap, comment);
                        }
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };
            msgBox.Show();
        }

        /// <summary>
        /// The result is one flat JSON object with the comment, OS platform and version, and device
        /// manufacturer and name. The caller turns the builder into a string and encodes it as
        /// UTF-8.
        /// </summary>
        private static StringBuilder PrepareJson(string comment)
        {
            var sb = new StringBuilder();

            var sw = new StringWriter(sb);
            var writer = new JsonTextWriter(sw);
            writer.WriteStartObject();

            writer.WritePropertyName("comment");
            writer.WriteValue(comment);
            writer.WritePropertyName("osPlatformVersion");
            writer.WriteValue(Environment.OSVersion.Platform.ToString());
            writer.WritePropertyName("osVersion");
            writer.WriteValue(Environment.OSVersion.Version.ToString());
            writer.WritePropertyName("manufacturer");
            writer.WriteValue(DeviceStatus.DeviceManufacturer);
            writer.WritePropertyName("device");
            writer.WriteValue(DeviceStatus.DeviceName);

            // The equation field is written only when the last recognition produced at least one
            // result. It then holds the first result's expression.
            if (MainPage.LastRecognitionData != null && MainPage.LastRecognitionData.Results.Any())
            {
                writer.WritePropertyName("equation");
                writer.WriteValue(MainPage.LastRecognitionData.Results.First().Expression);
            }

            writer.WriteEndObject();

            return sb;
        }

        private void AddBufferFile(ZipOutputStream zipStream, string entryName, byte[] buffer)
        {
            // The entry size is set before any data is written. The header then states the length
            // of the buffer that follows.
            ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(entryName))
            {
                DateTime = DateTime.Now,
                Size = buffer.Length,
            };

            zipStream.PutNextEntry(newEntry);
            zipStream.Write(buffer, 0, buffer.Length);
            zipStream.CloseEntry();
        }

        private void Comment_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Send is enabled again as soon as the comment text becomes non-blank.
            RefreshButtonStates();
        }
    }
}
