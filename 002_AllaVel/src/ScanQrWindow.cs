/*
 * A small dialog that reads a QR code from an image and passes the decoded text to a callback. The
 * image comes from the clipboard, through the paste button or Ctrl+V, or from a file picked in an
 * open dialog. Both paths end in Decode, which shows the image and runs the decoder. On failure it
 * reports in the status line; on success it closes the window and posts the text to onText. Errors
 * appear in the status line and also go to the optional log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;

namespace AllaVel
{
    /// <summary>
    /// 识别分享二维码：从剪贴板粘贴截图（Ctrl+V）或选一张图片，认出的文字交给 onText 并关闭窗口。
    /// </summary>
    internal sealed class ScanQrWindow : Window
    {
        private readonly Action<string> _onText;
        private readonly Action<string> _log;
        private readonly Image _preview;
        private readonly TextBlock _status;

        public ScanQrWindow(Action<string> onText, Action<string> log)
        {
            _onText = onText;
            _log = log;
            Title = "识别二维码";
            ResizeMode = ResizeMode.NoResize;
            DialogChrome.StyleWindow(this, 404, 440);

            var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            panel.Children.Add(DialogChrome.Hint("截图后按 Ctrl+V 粘贴，或选一张含分享二维码的图片。"));

            _preview = new Image { Stretch = Stretch.Uniform };
            panel.Children.Add(new Border
            {
                Width = 240,
                Height = 240,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Background = DialogChrome.Res<Brush>("SurfaceSunkenBrush", Brushes.WhiteSmoke),
                BorderBrush = DialogChrome.Res<Brush>("BorderBrushSoft", Brushes.LightGray),
                Child = _preview
            });

            _status = new TextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = DialogChrome.Res<Brush>("TextSecondaryBrush", Brushes.Gray)
            };
            panel.Children.Add(_status);

            var pasteBtn = DialogChrome.PrimaryButton("粘贴图片");
            pasteBtn.Click += (s, e) => PasteFromClipboard();
            var openBtn = DialogChrome.SecondaryButton("选择图片…", (s, e) => OpenImageFile());
            var row = DialogChrome.ButtonRow(new UIElement[] { openBtn, pasteBtn });
            // ButtonRow's result is centered and spaced only when it is a FrameworkElement;
            // otherwise it is added unchanged.
            if (row is FrameworkElement fe)
            {
                fe.HorizontalAlignment = HorizontalAlignment.Center;
                fe.Margin = new Thickness(0, 14, 0, 0);
            }
            panel.Children.Add(row);
            Content = panel;

            // PreviewKeyDown sees Ctrl+V before focused children do. Marking it handled stops the
            // key from reaching them as well, so one press decodes once.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    e.Handled = true;
                    PasteFromClipboard();
                }
            };
        }

        private void PasteFromClipboard()
        {
            try
            {
                // A bitmap on the clipboard is tried before a copied list of files.
                if (Clipboard.ContainsImage())
                {
                    Decode(Clipboard.GetImage());
                    return;
                }
                if (Clipboard.ContainsFileDropList())
                {
                    // Only the first file in the list is decoded, because the return inside the
                    // loop ends it after one item. An empty list falls through to the no-image
                    // message.
                    foreach (string path in Clipboard.GetFileDropList())
                    {
                        Decode(LoadImage(path));
                        return;
                    }
                }
                _status.Text = "剪贴板里没有图片。";
            }
            catch (Exception ex)
            {
                _status.Text = "读取剪贴板失败：" + ex.Message;
                Log("读取剪贴板失败：" + ex.Message);
            }
        }

        private void OpenImageFile()
        {
            var dlg = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*" };
            // Cancelling the dialog leaves the preview and status unchanged.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                Decode(LoadImage(dlg.FileName));
            }
            catch (Exception ex)
            {
                _status.Text = "打不开这张图片：" + ex.Message;
                Log("打开图片失败：" + ex.Message);
            }
        }

        /// <summary>
        /// OnLoad reads every pixel before the stream is disposed, so the bitmap does not depend on
        /// the file staying open and the file is not left locked.
        /// </summary>
        private static BitmapSource LoadImage(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                return BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private void Decode(BitmapSource image)
        {
            // Clipboard.GetImage can return null; in that case the window stays as it is.
            if (image == null) return;
            _preview.Source = image;
            string text = DecodeQr(image);
            if (string.IsNullOrWhiteSpace(text))
            {
                _status.Text = "没有认出二维码，换一张更清晰的截图试试。";
                Log("二维码识别失败：图片里没有认出二维码");
                return;
            }
            // 先关掉本窗口，等模态结束再把结果交出去（结果处理可能还要弹提示框）。
            Close();
            // The dispatcher outlives the closed window, so the queued call still runs after
            // Close.
            Dispatcher.BeginInvoke((Action)(() => _onText?.Invoke(text)));
        }

        /// <summary>转成 BGRA32 像素交给 ZXing，只认 QR 码。</summary>
        private static string DecodeQr(BitmapSource image)
        {
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            // Four bytes per pixel with no row padding; for example, a 300×200 image gives stride
            // 1200 and a 240,000-byte buffer.
            int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);
            // AutoRotate and TryHarder spend more time so that rotated or poor-quality codes can
            // still be found. Limiting the formats to QR stops other barcode types from matching.
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
                }
            };
            // When nothing is found the reader returns null, and the null-conditional passes that
            // on as a null string for Decode's blank check.
            return reader.Decode(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32)?.Text;
        }

        private void Log(string msg)
        {
            // Exceptions from the log callback are swallowed, so logging cannot break the error
            // path it is reporting.
            try { _log?.Invoke(msg); } catch { }
        }
    }
}
