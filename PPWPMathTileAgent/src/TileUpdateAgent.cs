/*
 * Runs as a scheduled background agent that redraws the app's live tile from saved statistics.
 * OnInvoke queues UpdateTile onto the UI dispatcher and signals completion afterwards. UpdateTile
 * reads the scan count and last-scan time from IsolatedStorageSettings through GetScanCountString
 * and GetLastScanString. It lays the text out on a Canvas, renders it into 159- and 336-pixel
 * bitmaps and saves both as JPEGs under Shared/ShellContent. It then points the first active
 * tile's back image at the medium JPEG.
 */
using System;
using System.Windows;
using Microsoft.Phone.Info;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using PPWPMathTileAgent.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PPWPMathTileAgent;

namespace PPWPMathTileAgent
{
    public class TileUpdateAgent : ScheduledTaskAgent
    {
        public static readonly string PeriodicTaskName = "RenlaNixTileUpdateTask";

        /// <summary>
        /// Keys into IsolatedStorageSettings.ApplicationSettings; the value stored under
        /// StatsLastScan must be a DateTime, or the cast in GetLastScanString throws.
        /// </summary>
        public const string StatsCount = "StatsCount";
        public const string StatsWeek = "StatsWeek";
        public const string StatsLastScan = "StatsLastScan";

        /// <summary>
        /// Static, so it is shared by every agent instance in the process; it is set before the
        /// dispatcher hop, so later constructions skip subscribing again.
        /// </summary>
        static volatile bool mClassInitialized;



        /// <summary>
        /// Initializes a new instance of the ScheduledAgent class.
        /// </summary>
        public TileUpdateAgent()
        {
            if (!mClassInitialized)
            {
                mClassInitialized = true;
                // Subscribe to the managed exception handler
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                });
            }
        }

        /// Code to execute on Unhandled Exceptions
        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Acts only under a debugger; otherwise the handler leaves e.Handled untouched and the
            // exception keeps its normal course.
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Log(9001, "UnhandledExceptionInAgent", e.ExceptionObject.ToString());
                Debugger.Break();
            }
        }

        /// <summary>
        /// Agent that runs a scheduled task
        /// </summary>
        /// <param name="task">
        /// The invoked task
        /// </param>
        /// <remarks>
        /// This method is called when a periodic or resource intensive task is invoked
        /// </remarks>
        protected override void OnInvoke(ScheduledTask task)
        {
            Debugger.Log(1000, "TileBackgroundAgent", "Background task invoked\n");

            // launch logic to update tile here.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                UpdateTile();
                NotifyComplete();
            });
        }

        static string GetScanCountString()
        {
            // With no count stored yet, the tile shows "0".
            if (!IsolatedStorageSettings.ApplicationSettings.Contains(StatsCount))
            {
                return "0";
            }

            // Formats whatever object is stored through its ToString, so any stored type is
            // accepted.
            return String.Format("{0}", IsolatedStorageSettings.ApplicationSettings[StatsCount]);
        }

        static string GetLastScanString()
        {
            if (!IsolatedStorageSettings.ApplicationSettings.Contains(StatsLastScan))
            {
                return AppResources.TileNever;
            }

            // Subtracts the stored time from local now; a time in the future gives a negative
            // span, and every check below then fails, ending at TileJustNow.
            TimeSpan diff = DateTime.Now - (DateTime)IsolatedStorageSettings.ApplicationSettings[StatsLastScan];

            // Whole weeks by integer division: 20 days gives 20 / 7 = 2 with TileWeeks, and 8 to
            // 13 days give 1 with the plural TileWeeks.
            if (diff.Days > 7)
            {
                return String.Format("{0} {1}", diff.Days / 7, AppResources.TileWeeks);
            }

            if (diff.Days == 7)
            {
                return String.Format("1 {0}", AppResources.TileWeek);
            }

            // Tested before the general Days > 0 case so that exactly one day uses the singular
            // word; 2 to 6 days fall through to TileDays.
            if (diff.Days == 1)
            {
                return String.Format("1 {0}", AppResources.TileDay);
            }

            if (diff.Days > 0)
            {
                return string.Format("{0} {1}", diff.Days, AppResources.TileDays);
            }

            // Hours is the hour component (0 to 23) and is reached only when Days is 0; 3 h 45 min
            // gives "3" with TileHours, and the minutes are dropped.
            if (diff.Hours == 1)
            {
                return string.Format("1 {0}", AppResources.TileHour);
            }

            if (diff.Hours > 0)
            {
                return string.Format("{0} {1}", diff.Hours, AppResources.TileHours);
            }

            if (diff.Minutes == 1)
            {
                return string.Format("1 {0}", AppResources.TileMinute);
            }

            if (diff.Minutes > 0)
            {
                return string.Format("{0} {1}", diff.Minutes, AppResources.TileMinutes);
            }
            // Reached for spans under one minute, including zero.
            return AppResources.TileJustNow;
        }

        /// <summary>
        /// Divides out premultiplied alpha: each colour channel of a partly transparent pixel is
        /// scaled by 255 / alpha, while fully opaque and fully transparent pixels stay as they are.
        /// For alpha 128 and red 64, 64 × 255 / 128 = 127.5, and Math.Round's default to-even
        /// rounding gives 128.
        /// </summary>
        public static void CompensateForRender(int[] bitmapPixels)
        {
            if (bitmapPixels.Length == 0)
            {
                return;
            }

            for (int i = 0; i < bitmapPixels.Length; i++)
            {
                // Reinterprets the signed ARGB int as raw bits so the masks and shifts below work
                // on the unsigned value.
                uint pixel = unchecked((uint)bitmapPixels[i]);
                double alpha = (pixel & 0xFF000000) >> 24;
                if (alpha != 255 && alpha != 0)
                {
                    double red = (pixel & 0x00FF0000) >> 16;
                    double green = (pixel & 0x0000FF00) >> 8;
                    double blue = (pixel & 0x000000FF);

                    double multiplicationFactor = 255 / alpha;

                    uint redCompensated = unchecked((uint)Math.Round(red * multiplicationFactor));
                    uint greenCompensated = unchecked((uint)Math.Round(green * multiplicationFactor));
                    uint blueCompensated = unchecked((uint)Math.Round(blue * multiplicationFactor));

                    // Keeps the original alpha byte and packs the scaled channels back into ARGB
                    // order before storing the result as a signed int.
                    bitmapPixels[i] = unchecked((int)(pixel & 0xFF000000 | redCompensated << 16 | greenCompensated << 8 | blueCompensated));
                }
            }
        }
        public static void UpdateTile()
        {
            // Generate new tile images
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Canvas imageCanvas = new Canvas();
                imageCanvas.Background = new SolidColorBrush(Color.FromArgb(255, 174, 9, 35));

                var count = new TextBlock()
                {
                    Text = TileUpdateAgent.GetScanCountString(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 55,
                    FontWeight = FontWeights.Bold,

                };

                var scansThisWeek = new TextBlock()
                {
                    Text = AppResources.TileScansThisWeek,
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 30,

                };

                // The four blocks are stacked at x = 16: each top is 20 plus the heights of the
                // blocks above, with an extra 20 gap before the last-scan pair.
                Canvas.SetLeft(count, 16);
                Canvas.SetTop(count, 20);

                Canvas.SetLeft(scansThisWeek, 16);
                Canvas.SetTop(scansThisWeek, 20 + count.ActualHeight);

                var timeAgo = new TextBlock()
                {
                    Text = TileUpdateAgent.GetLastScanString(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 55,
                    FontWeight = FontWeights.Bold
                };

                var sinceLastScan = new TextBlock()
                {
                    Text = AppResources.TileSinceLastScan,
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 30
                };

                Canvas.SetLeft(timeAgo, 16);
                Canvas.SetTop(timeAgo, 20 + count.ActualHeight + scansThisWeek.ActualHeight + 20);

                Canvas.SetLeft(sinceLastScan, 16);
                Canvas.SetTop(sinceLastScan, 20 + count.ActualHeight + scansThisWeek.ActualHeight + 20 + timeAgo.ActualHeight);

                imageCanvas.Children.Add(count);
                imageCanvas.Children.Add(scansThisWeek);
                imageCanvas.Children.Add(timeAgo);
                imageCanvas.Children.Add(sinceLastScan);

                // The same canvas is rendered twice; it is resized to each bitmap's pixel size
                // first so the background fills the whole image.
                WriteableBitmap smallBitmap = new WriteableBitmap(159, 159);

                imageCanvas.Width = smallBitmap.PixelWidth;
                imageCanvas.Height = smallBitmap.PixelHeight;

                smallBitmap.Render(imageCanvas, new TranslateTransform());
                // Invalidate commits the rendered content to the bitmap before it is saved as a
                // JPEG.
                smallBitmap.Invalidate();
                // FileMode.Create overwrites the previous run's image; Shared/ShellContent is the
                // isolated-storage folder from which tiles can load isostore: images.
                using (var smallStream = store.OpenFile("Shared/ShellContent/MySmallTile.jpg", FileMode.Create))
                {
                    // Orientation 0 and quality 100.
                    smallBitmap.SaveJpeg(smallStream, smallBitmap.PixelWidth, smallBitmap.PixelHeight, 0, 100);
                }

                WriteableBitmap mediumBitmap = new WriteableBitmap(336, 336);

                imageCanvas.Width = mediumBitmap.PixelWidth;
                imageCanvas.Height = mediumBitmap.PixelHeight;

                mediumBitmap.Render(imageCanvas, new TranslateTransform());
                mediumBitmap.Invalidate();
                using (var mediumStream = store.OpenFile("Shared/ShellContent/MyMediumTile.jpg", FileMode.Create))
                {
                    mediumBitmap.SaveJpeg(mediumStream, mediumBitmap.PixelWidth, mediumBitmap.PixelHeight, 0, 100);
                }
            }


            // Update the live tile.
            var tileData = new FlipTileData
            {
                Title = AppResources.ApplicationTitle,
                BackTitle = AppResources.ApplicationTitle,
                BackgroundImage = new Uri("Assets/Tiles/FlipCycleTileMedium.png", UriKind.Relative),
                BackBackgroundImage = new Uri("isostore:/Shared/ShellContent/MyMediumTile.jpg", UriKind.Absolute),
                SmallBackgroundImage = new Uri("Assets/Tiles/FlipCycleTileSmall.png", UriKind.Relative),
            };

            // The front and small images come from packaged assets; only the back face uses the
            // freshly written medium JPEG.
            Debugger.Log(1000, "TileBackgroundAgent", "Updating tile with new data\n");
            // First() throws if the app has no active tile; otherwise the first active tile
            // receives the new data.
            ShellTile.ActiveTiles.First().Update(tileData);
        }
    }
}
