/*
 * Builds frozen WPF bitmaps from four sources: embedded resources, icon files, the icon associated
 * with a file, or Base64 text. It also animates embedded GIFs. AnimateEmbeddedGif opens the
 * resource stream and hands it to a private animator. The animator decodes the frames, reads a
 * delay for each frame, and steps through the frames on a dispatcher timer.
 */
namespace UIHelpers
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Threading;
	using System.Windows.Resources;
	using System.Windows.Interop;
	using System.IO;

	public static class Images
	{
	    private class ImageAnimator
		{
			DispatcherTimer oTimer = new DispatcherTimer();
			Image oImage;
			GifBitmapDecoder oDecoder;
			int[] anDelaysInMilliseconds;
			int nStartFrame;
			int nCurrentFrame;


		/// <summary>
		/// Reads the stream twice: once for the WPF frame decoder, and once, after rewinding, for
		/// the frame delay bytes. Shows startFrame at once and starts the timer with that frame's
		/// delay.
		/// </summary>
		public ImageAnimator(Image image, int startFrame, Stream resourceStream) {
			oImage = image;
			nStartFrame = startFrame;
			nCurrentFrame = startFrame;
			oDecoder = new GifBitmapDecoder(resourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
			resourceStream.Seek(0, SeekOrigin.Begin);  // the decoder has read the stream
			var oGifImage = System.Drawing.Image.FromStream(resourceStream);
			var abFrameDelays = oGifImage.GetPropertyItem(0x5100).Value;
			oGifImage.Dispose();
			anDelaysInMilliseconds = new int[abFrameDelays.Length];
			// Each delay is a 4-byte integer, and multiplying by 10 gives milliseconds, so a
			// stored 5 becomes a 50 ms interval.
			for (int i = 0; i < abFrameDelays.Length; i += 4)
			{
				anDelaysInMilliseconds[i / 4] = BitConverter.ToInt32(abFrameDelays, i) * 10;	
			}
			oImage.Source = oDecoder.Frames[ nCurrentFrame ];
			oTimer.Interval = TimeSpan.FromMilliseconds( anDelaysInMilliseconds[nCurrentFrame] );
			oTimer.Tick += new EventHandler(OnFrameChanged);
			oTimer.Start();
		}


			private void OnFrameChanged(object sender, EventArgs e) {
				oTimer.Stop();
				// Wraps past the last frame to nStartFrame rather than to 0, so with 10 frames and
				// a start of 3 the sequence runs 3 to 9, then 3 again.
				nCurrentFrame = (nCurrentFrame + 1) % oDecoder.Frames.Count;
				if (nCurrentFrame == 0) {
					nCurrentFrame = nStartFrame;  // Keep it in an infinite loop, except for first iteration
				}
				// Each frame gets its own interval, taken from the delay table built in the
				// constructor.
				oTimer.Interval = TimeSpan.FromMilliseconds(anDelaysInMilliseconds[nCurrentFrame]);
				Application.Current.Dispatcher.Invoke(() => {
					oImage.Source = oDecoder.Frames[nCurrentFrame];
					oTimer.Start();
				});
			}
		}


	  public static void SetImageFromString(Window window, string name, string str, ImageStringType imageType = ImageStringType.Embedded) {
		((Image)window.FindName(name)).Source = InitImageFromString(str, imageType);
	  }


      /// <summary>
      /// When any step throws, it logs the message and returns null instead of throwing, so
      /// SetImageFromString then assigns a null Source.
      /// </summary>
      public static BitmapImage InitImageFromString(string str, ImageStringType imageStringType = ImageStringType.Embedded)
        {
			try {
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				if (imageStringType == ImageStringType.Embedded)
				{
					  image.UriSource = GetImageUri(str);
				}
				else {
					  MemoryStream ms = null;
					  if (imageStringType == ImageStringType.FullPathToAssociatedIcon)
					  {
							ms = new MemoryStream();
							// Converts the extracted icon to PNG bytes in memory and rewinds the
							// stream, so BitmapImage reads it from the start.
							using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(str))
							using (var bitmap = icon.ToBitmap())
							{
								bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
							}
							ms.Position = 0;
					  }
					  else if (imageStringType == ImageStringType.FullPathToIcon)
					  {
							ms = new MemoryStream(File.ReadAllBytes(str));
					  }
					  else if (imageStringType == ImageStringType.Base64Encoded)
					  {
							ms = new MemoryStream(Convert.FromBase64String(str));
					  }
					  image.StreamSource = ms;
				}
				image.EndInit();
				image.Freeze();  // prevents cross thread issues https://learn.microsoft.com/dotnet/desktop/wpf/advanced/threading-model
				return image;
			}
			catch (System.Exception e)
			{
				Log.WriteLog("Error initializing image: " + e.Message);
				return null;
			}
        }


		public static void AnimateEmbeddedGif(Image image, String file, int nStartFrame) {
			using (var stream = Application.GetResourceStream(GetImageUri(file)).Stream)
			{
				new ImageAnimator(image, nStartFrame, stream);
			}
		}


     static Uri GetImageUri(string file)
     {
       return new Uri("pack://application:,,,/images/" + file);
     }

  }

}
