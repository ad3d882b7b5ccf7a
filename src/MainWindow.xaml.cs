/*
 * Builds a CSS sprite sheet from images the user picks, together with the CSS and HTML that use
 * it. Each picked file becomes a horizontal list panel holding a thumbnail, whose Tag is the file
 * path, and a text box with its class name. The move and delete handlers reorder that list.
 * Generate reads every listed file twice: first to size the sheet, then to draw the images left to
 * right. Alongside, it writes the CSS rules and HTML spans in the same order, keeps the finished
 * sheet in outputBmp for Save Image and renders a preview page. Save and Load Settings write the
 * list and the option controls to XML and read them back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace CSSSpriteMaker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only btnGenerate_Click assigns this and only btnSaveImage_Click reads it, so saving
        /// writes whatever sheet the last Generate produced.
        /// </summary>
        private Bitmap outputBmp = null;
        public MainWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Each chosen file is added as a panel with the Image as child 0 and the TextBox as child
        /// 1. Generate and the settings handlers cast the children by that position, so the order
        /// must not change. The class name defaults to the file name without its extension, so a
        /// file named home.png gives home.
        /// </summary>
        private void btnSelectImages_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Filter = "Images|*.jpg; *.jpeg; *.png; *.gif";
                dlg.Multiselect = true;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    BitmapImage img;
                    Image imgSource;
                    TextBox txtText;
                    StackPanel panel;
                    foreach (string imgPath in dlg.FileNames)
                    {
                        img = new BitmapImage(new Uri(imgPath));
                        imgSource = new Image();
                        imgSource.Source = img;
                        // The full path kept in Tag lets Generate reopen the file and Save
                        // Settings record it. The BitmapImage itself is used only for display.
                        imgSource.Tag = imgPath;
                        txtText = new TextBox();
                        txtText.Text = Path.GetFileNameWithoutExtension(imgPath);
                        txtText.Margin = new Thickness(5, 0, 0, 0);
                        txtText.Padding = new Thickness(2);
                        panel = new StackPanel();
                        panel.Orientation = Orientation.Horizontal;
                        panel.Children.Add(imgSource);
                        panel.Children.Add(txtText);
                        lbImages.Items.Add(panel);
                        img = null;
                    }
                    // Only an OK result swaps the large select button for the control panel;
                    // cancelling leaves the view as it was.
                    btnSelectImages1.Visibility = Visibility.Hidden;
                    dpControls.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// The chosen colour is a System.Drawing colour, so it is copied channel by channel into a
        /// WPF colour. Both the list and the sprite preview get the same brush, and GetHexFromColor
        /// later reads the list's brush back for the preview page body and the settings file.
        /// </summary>
        private void btnChangeLBBG_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog())
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Color color = default(Color);
                    color.R = dlg.Color.R;
                    color.G = dlg.Color.G;
                    color.B = dlg.Color.B;
                    color.A = dlg.Color.A;

                    lbImages.Background = new SolidColorBrush(color);
                    svSprite.Background = new SolidColorBrush(color);
                }
            }
        }
        /// <summary>
        /// The Delete key removes the selected item and selects the one before it. For example,
        /// deleting index 2 of four selects index 1, and deleting index 0 of three selects the new
        /// index 0. Deleting the last remaining item fails the 0 &lt; 0 test, so nothing is
        /// selected.
        /// </summary>
        private void lbImages_KeyDown(object sender, KeyEventArgs e)
        {
            if (lbImages.SelectedIndex > -1)
            {
                int idx2Sel = lbImages.SelectedIndex;
                switch (e.Key)
                {
                    case Key.Delete:
                        lbImages.Items.RemoveAt(idx2Sel);
                        if (idx2Sel > 0)
                        {
                            idx2Sel--;
                        }
                        if (idx2Sel < lbImages.Items.Count)
                        {
                            lbImages.SelectedIndex = idx2Sel;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Rebuilds the sheet, the CSS, the HTML and both previews from the current list order and
        /// option controls.
        /// </summary>
        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // An empty list returns before anything is touched, so the earlier outputs and button
            // states stay as they were.
            if (lbImages.Items.Count == 0)
            {
                return;
            }
            string b64 = "";//base64
            int maxWidth = 0;
            int maxHeight = 0;
            int totalWidth = 0;
            int totalHeight = 0;

            int i;
            StackPanel panel;
            Image img;
            Bitmap bmp;
            // The first pass opens each file only to measure it: widths are summed for the sheet
            // width and the tallest height is kept for the row height.
            for (i = 0; i < lbImages.Items.Count; i++)
            {
                panel = (StackPanel)lbImages.Items[i];
                img = (Image)panel.Children[0];
                // Image.FromFile keeps the file open until the bitmap is disposed.
                bmp = (Bitmap)Bitmap.FromFile(img.Tag.ToString());
                totalWidth += bmp.Width;
                //for CSS
                if (bmp.Width > maxWidth)
                {
                    maxWidth = bmp.Width;
                }
                if (bmp.Height > maxHeight)
                {
                    maxHeight = bmp.Height;
                }

                bmp.Dispose();
                bmp = null;
                img = null;
                panel = null;
            }

            // A blank base class is replaced by sprite and written back into the text box, so the
            // HTML spans built later from txtClassName use the same name.
            if (txtClassName.Text.Trim() == "")
            {
                txtClassName.Text = "sprite";
            }
            // The base rule holds the #imgurl# placeholder, which is replaced after drawing, once
            // the PNG bytes and base64 text exist.
            txtCSS.Text = "." + txtClassName.Text + " {\n";
            txtCSS.Text += "    background-image: url('#imgurl#');\n    background-repeat: no-repeat;\n    display: inline-block;\n}";

            txtHTML.Text = "";

            // With hover on, a second row of height maxHeight sits below the normal row to hold
            // the recoloured hover copies.
            if (chkAddHover.IsChecked == true)
            {
                totalHeight = maxHeight * 2;
            }
            else
            {
                totalHeight = maxHeight;
            }

            // Width is the sum of all image widths and height is the tallest image, doubled when
            // hover is on. For images 16x16 and 24x32 with hover, the sheet is 40x64.
            using (Bitmap sprite = new Bitmap(totalWidth, totalHeight))
            {
                using (Graphics graphics = Graphics.FromImage(sprite))
                {
                    // GetDrawingColor returns transparent for short or non-hex text, so a
                    // malformed background colour quietly gives a transparent sheet.
                    if (chkBackgroundColor.IsChecked == true)
                    {
                        graphics.Clear(this.GetDrawingColor(txtBackgroundColor.Text));
                    }
                    else
                    {
                        graphics.Clear(System.Drawing.Color.Transparent);
                    }
                    // The hover background is filled from y = maxHeight to the bottom of the
                    // sheet, so it lies behind the hover row only.
                    if (chkAddHover.IsChecked == true && chkHoverBackgroundColor.IsChecked == true)
                    {
                        SolidBrush br = new SolidBrush(this.GetDrawingColor(txtHoverBackgroundColor.Text));
                        graphics.FillRectangle(br, 0, maxHeight, totalWidth, totalHeight);
                        br.Dispose();
                    }

                    int curX = 0;
                    Color overlayColor;
                    Color hoverColor;
                    // Both colours are parsed once, before the loop, even when their options are
                    // off. An invalid value in either box therefore shows the error message and
                    // becomes black.
                    overlayColor = GetColorFromHex(txtColorHex.Text.Trim());
                    hoverColor = GetColorFromHex(txtHoverColorHex.Text.Trim());
                    for (i = 0; i < lbImages.Items.Count; i++)
                    {
                        panel = (StackPanel)lbImages.Items[i];
                        img = (Image)panel.Children[0];
                        TextBox txt = (TextBox)panel.Children[1];
                        string imgPath = img.Tag.ToString();
                        // The file's image is copied into a 32-bit bitmap, because SetPixel throws on
                        // indexed formats such as gif, and the file is released at once.
                        using (System.Drawing.Image loaded = Bitmap.FromFile(imgPath))
                        {
                            bmp = new Bitmap(loaded);
                        }
                        // The trimmed text-box value names both the per-image CSS rule and the
                        // second class on its HTML span.
                        string className = txt.Text.Trim();
                        txtCSS.Text += "\n\n." + className + " {\n";
                        txtCSS.Text += "    width: " + bmp.Width + "px;\n";
                        txtCSS.Text += "    height: " + bmp.Height + "px;\n";
                        // The offset is the negated x position of the image in the sheet. After a
                        // 16px-wide first image, the second image gets background-position: -16px
                        // 0px.
                        if (curX == 0)
                        {
                            txtCSS.Text += "    background-position: 0px 0px;\n}";
                        }
                        else
                        {
                            txtCSS.Text += "    background-position: -" + curX + "px 0px;\n}";
                        }

                        //for HTML
                        txtHTML.Text += "<span class=\"" + txtClassName.Text.Trim() + " " + className + "\"></span>\n";

                        // The overlay keeps each pixel's alpha and replaces its RGB with the
                        // overlay colour. The image becomes a flat single-colour silhouette before
                        // it is drawn in the normal row.
                        if (chkColor.IsChecked == true)
                        {
                            for (int x = 0; x < bmp.Width; x++)
                            {
                                for (int y = 0; y < bmp.Height; y++)
                                {
                                    //get current pixel
                                    System.Drawing.Color col = bmp.GetPixel(x, y);

                                    //set new pixel
                                    System.Drawing.Color newCol = System.Drawing.Color.FromArgb(col.A, overlayColor.R, overlayColor.G, overlayColor.B);

                                    //save new pixel
                                    bmp.SetPixel(x, y, newCol);
                                }
                            }
                        }

                        // The width and height are passed explicitly so the image is drawn at its
                        // pixel size and is not rescaled by the file's resolution setting.
                        graphics.DrawImage(bmp, curX, 0, bmp.Width, bmp.Height);

                        // The hover rule is appended after the image rule and shifts the
                        // background up by one row. With maxHeight 32 and curX 16, it reads
                        // background-position: -16px -32px.
                        if (chkAddHover.IsChecked == true)
                        {
                            txtCSS.Text += "\n    ." + className + ":hover {\n";
                            if (curX == 0)
                            {
                                txtCSS.Text += "        background-position: 0px -" + maxHeight + "px;\n    }";
                            }
                            else
                            {
                                txtCSS.Text += "        background-position: -" + curX + "px -" + maxHeight + "px;\n    }";
                            }

                            // This pass recolours the same bitmap again, possibly over the overlay
                            // colour. It replaces RGB with the hover colour and keeps the alpha,
                            // so the result does not depend on the overlay setting.
                            for (int x = 0; x < bmp.Width; x++)
                            {
                                for (int y = 0; y < bmp.Height; y++)
                                {
                                    //get current pixel
                                    System.Drawing.Color col = bmp.GetPixel(x, y);

                                    //set new pixel
                                    System.Drawing.Color newCol = System.Drawing.Color.FromArgb(col.A, hoverColor.R, hoverColor.G, hoverColor.B);

                                    //save new pixel
                                    bmp.SetPixel(x, y, newCol);
                                }
                            }

                            // The hover copy is drawn at y = maxHeight, in the same column as its
                            // normal copy, matching the negative offset written in its hover rule.
                            graphics.DrawImage(bmp, curX, maxHeight, bmp.Width, bmp.Height);
                        }
                        // curX advances by each width in list order, so it ends equal to the
                        // totalWidth summed in the first pass while the files stay the same.
                        curX += bmp.Width;
                        bmp.Dispose();

                        img = null;
                        panel = null;
                    }

                    //for preview
                    using (MemoryStream memory = new MemoryStream())
                    {
                        // The sheet is encoded to PNG once, and that one buffer feeds both the
                        // on-screen preview and the base64 text. The position is rewound so
                        // BitmapImage reads from the start. OnLoad makes it decode during EndInit,
                        // before the stream is disposed. ToArray returns all bytes whatever the
                        // position.
                        sprite.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                        memory.Position = 0;
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memory;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();

                        imgSprite.Source = bitmapImage;
                        byte[] data = memory.ToArray();
                        b64 = Convert.ToBase64String(data);
                    }
                }

                // The sprite is cloned before the using block disposes it, so Save Image can write
                // it later; outputBmp is replaced, and the old one disposed, on every Generate and
                // stays null until the first one.
                this.outputBmp?.Dispose();
                this.outputBmp = (Bitmap)sprite.Clone();
                // These buttons stay disabled until a Generate has completed, so Save Image and
                // both copy actions have output to work on.
                btnSaveImage.IsEnabled = true;
                btnCopyCSS.IsEnabled = true;
                btnCopyHTML.IsEnabled = true;
                // The placeholder becomes either a base64 data URI or the name sprite.png, which
                // is also the default name Save Image offers.
                if (chkImageAsBase64.IsChecked == true)
                {
                    txtCSS.Text = txtCSS.Text.Replace("#imgurl#", "data:image/png;base64," + b64);
                }
                else
                {
                    txtCSS.Text = txtCSS.Text.Replace("#imgurl#", "sprite.png");
                }
                // In the preview page the CSS always uses the data URI: when base64 is off,
                // sprite.png is swapped for it so the page shows without any file on disk. The
                // body takes the list's background colour.
                StringBuilder sb = new StringBuilder();
                sb.Append("<!doctype html> <html> <head> <style>");
                if (chkImageAsBase64.IsChecked == true)
                {
                    sb.Append(txtCSS.Text);
                }
                else
                {
                    sb.Append(txtCSS.Text.Replace("sprite.png", "data:image/png;base64," + b64));
                }

                sb.Append("</style> </head> <body style='background-color:" + GetHexFromColor(this.lbImages.Background) + "'>");
                sb.Append(txtHTML.Text);
                sb.Append("</body>");

                wbPreview.NavigateToString(sb.ToString());
            }
        }
        /// <summary>
        /// BrushConverter accepts any WPF brush string, such as #RRGGBB, #AARRGGBB or a named
        /// colour, and the result is cast to a solid brush. Any failure shows an error box and
        /// yields black, so callers always get a colour.
        /// </summary>
        private Color GetColorFromHex(string Hex)
        {
            try
            {
                return ((SolidColorBrush)new BrushConverter().ConvertFrom(Hex)).Color;
            }
            catch
            {
                MessageBox.Show("Invalid color value", "Oops!", MessageBoxButton.OK, MessageBoxImage.Error);
                return Colors.Black;
            }
        }
        /// <summary>
        /// The text is read as #RRGGBB from character positions 1 to 6, whatever the first
        /// character is, with alpha fixed at 255. Anything shorter than 7 characters or non-hex
        /// gives transparent. Longer text is cut, so #80FF0000 gives r 0x80, g 0xFF, b 0x00.
        /// </summary>
        private System.Drawing.Color GetDrawingColor(string Hex)
        {
            if (Hex.Length < 7)
            {
                return System.Drawing.Color.Transparent;
            }
            try
            {
                int r = int.Parse(Hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                int g = int.Parse(Hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(Hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                return System.Drawing.Color.FromArgb(255, r, g, b);
            }
            catch
            {
                return System.Drawing.Color.Transparent;
            }
        }
        /// <summary>
        /// The alpha is dropped and each channel is written as two hex digits, so R 255, G 0, B 128
        /// gives #FF0080. The cast requires a SolidColorBrush.
        /// </summary>
        private string GetHexFromColor(Brush brush)
        {
            SolidColorBrush solidBrush = (SolidColorBrush)brush;
            return "#" + solidBrush.Color.R.ToString("X2") + solidBrush.Color.G.ToString("X2") + solidBrush.Color.B.ToString("X2");
        }
        /// <summary>
        /// Nothing is written while outputBmp is null. The success message appears only after a
        /// save.
        /// </summary>
        private void btnSaveImage_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
            {
                dlg.FileName = "sprite.png";
                dlg.Filter = "Png Image|*.png";
                dlg.AddExtension = true;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (this.outputBmp != null)
                    {
                        outputBmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
                        MessageBox.Show("Sprite image saved", "CSS Sprite Maker", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }
        /// <summary>
        /// The first item cannot move up. The panel is removed and reinserted one place earlier,
        /// which changes its position in the sheet and in the CSS on the next Generate, and the
        /// selection follows it.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (lbImages.SelectedIndex > 0)
            {
                int idx2Sel = lbImages.SelectedIndex;

                StackPanel panel = (StackPanel)lbImages.Items[idx2Sel];
                lbImages.Items.RemoveAt(idx2Sel);
                lbImages.Items.Insert(idx2Sel - 1, panel);

                lbImages.SelectedIndex = idx2Sel - 1;
            }
        }
        /// <summary>
        /// The last item cannot move down; otherwise the panel moves one place later and stays
        /// selected.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (lbImages.SelectedIndex > -1 && lbImages.SelectedIndex < lbImages.Items.Count - 1)
            {
                int idx2Sel = lbImages.SelectedIndex;

                StackPanel panel = (StackPanel)lbImages.Items[idx2Sel];
                lbImages.Items.RemoveAt(idx2Sel);
                lbImages.Items.Insert(idx2Sel + 1, panel);

                lbImages.SelectedIndex = idx2Sel + 1;
            }
        }
        /// <summary>
        /// Works the same as the Delete key in lbImages_KeyDown, moving the selection to the
        /// previous item.
        /// </summary>
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (lbImages.SelectedIndex > -1)
            {
                int idx2Sel = lbImages.SelectedIndex;

                lbImages.Items.RemoveAt(idx2Sel);

                if (idx2Sel > 0)
                {
                    idx2Sel--;
                }
                if (idx2Sel < lbImages.Items.Count)
                {
                    lbImages.SelectedIndex = idx2Sel;
                }
            }
        }
        /// <summary>
        /// Only the list is emptied; the generated sheet, text and previews remain until the next
        /// Generate.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            lbImages.Items.Clear();
        }
        /// <summary>
        /// The CSS is trimmed before copying; the base64 form can be very long.
        /// </summary>
        private void btnCopyCSS_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtCSS.Text.Trim());
            MessageBox.Show("CSS copied to clipboard", "CSS Sprite Maker", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void btnCopyHTML_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtHTML.Text.Trim());
            MessageBox.Show("HTML copied to clipboard", "CSS Sprite Maker", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// The link's absolute URI is handed to Process.Start. Marking the event handled stops the
        /// hyperlink from navigating itself.
        /// </summary>
        private void lnkAbout_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
        /// <summary>
        /// The suggested file name comes from the base class name, and the file receives the image
        /// list followed by every option.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
            {
                if (string.IsNullOrEmpty(this.txtClassName.Text))
                {
                    dlg.FileName = "sprite.csms";
                }
                else
                {
                    dlg.FileName = this.txtClassName.Text.Trim() + ".csms";
                }

                dlg.Filter = "CSS Sprite Maker Settings|*.csms";
                dlg.AddExtension = true;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = Encoding.UTF8;
                    settings.Indent = true;
                    using (XmlWriter writer = XmlWriter.Create(dlg.FileName, settings))
                    {
                        writer.WriteStartDocument();
                        // The layout is a Settings root holding an Images list of Image elements
                        // with Path and ClassName, then an Options block. btnLoadSettings_Click
                        // matches these element names.
                        writer.WriteStartElement("Settings");

                        writer.WriteStartElement("Images");
                        for (int i = 0; i < lbImages.Items.Count; i++)
                        {
                            StackPanel panel = (StackPanel)lbImages.Items[i];
                            string imgPath = ((Image)panel.Children[0]).Tag.ToString();
                            string imgClass = ((TextBox)panel.Children[1]).Text.Trim();

                            writer.WriteStartElement("Image");
                                writer.WriteAttributeString("Path", imgPath);
                                writer.WriteAttributeString("ClassName", imgClass);
                            writer.WriteEndElement();

                            panel = null;
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("Options");
                        writer.WriteElementString("PreviewBackground", this.GetHexFromColor(this.lbImages.Background));
                        writer.WriteStartElement("Overlay");
                            // The booleans are written with bool.ToString as True or False, which
                            // Convert.ToBoolean accepts when loading.
                            writer.WriteAttributeString("apply", this.chkColor.IsChecked.Value.ToString());
                            writer.WriteAttributeString("color", this.txtColorHex.Text.Trim());
                        writer.WriteEndElement();
                        writer.WriteStartElement("Background");
                            writer.WriteAttributeString("apply", this.chkBackgroundColor.IsChecked.Value.ToString());
                            writer.WriteAttributeString("color", this.txtBackgroundColor.Text.Trim());
                        writer.WriteEndElement();
                        writer.WriteStartElement("Hover");
                            writer.WriteAttributeString("apply", this.chkAddHover.IsChecked.Value.ToString());
                            writer.WriteAttributeString("color", this.txtHoverColorHex.Text.Trim());
                        writer.WriteEndElement();
                        writer.WriteStartElement("HoverBackground");
                            writer.WriteAttributeString("apply", this.chkHoverBackgroundColor.IsChecked.Value.ToString());
                            writer.WriteAttributeString("color", this.txtHoverBackgroundColor.Text.Trim());
                        writer.WriteEndElement();
                        writer.WriteElementString("CSSClassName", this.txtClassName.Text.Trim());
                        writer.WriteElementString("ImageAsBase64", this.chkImageAsBase64.IsChecked.Value.ToString());
                        writer.WriteEndElement();//options

                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                    MessageBox.Show("Settings saved", "CSS Sprite Maker", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        /// <summary>
        /// The loader walks every node and matches elements by name alone, wherever they sit,
        /// applying each value as it is met.
        /// </summary>
        private void btnLoadSettings_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Filter = "CSS Sprite Maker Settings|*.csms";
                dlg.AddExtension = true;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The list is cleared before reading, so loading replaces the current images
                    // instead of adding to them.
                    lbImages.Items.Clear();
                    XmlTextReader reader = new XmlTextReader(dlg.FileName);
                    // DTDs are refused and no resolver is set, so the reader fetches no external
                    // resources while reading.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Image")
                        {
                            string imgPath = reader.GetAttribute("Path");
                            // Image entries whose file no longer exists are dropped without
                            // notice, so the loaded list can be shorter than the saved one.
                            if (File.Exists(imgPath))
                            {
                                BitmapImage img = new BitmapImage(new Uri(imgPath));
                                Image imgSource = new Image();
                                imgSource.Source = img;
                                imgSource.Tag = imgPath;
                                TextBox txtText = new TextBox();
                                txtText.Text = reader.GetAttribute("ClassName");
                                txtText.Margin = new Thickness(5, 0, 0, 0);
                                txtText.Padding = new Thickness(2);
                                StackPanel panel = new StackPanel();
                                panel.Orientation = Orientation.Horizontal;
                                panel.Children.Add(imgSource);
                                panel.Children.Add(txtText);
                                lbImages.Items.Add(panel);
                                img = null;
                            }
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "PreviewBackground")
                        {
                            // Read moves to the element's text node, whose Value holds the saved
                            // colour.
                            reader.Read();
                            // An unparsable colour shows an error box and black becomes the
                            // preview background.
                            SolidColorBrush brush = new SolidColorBrush(this.GetColorFromHex(reader.Value));
                            this.lbImages.Background = brush;
                            this.svSprite.Background = brush;
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Overlay")
                        {
                            // A missing apply attribute reaches Convert.ToBoolean as null, which
                            // returns false.
                            chkColor.IsChecked = Convert.ToBoolean(reader.GetAttribute("apply"));
                            txtColorHex.Text = reader.GetAttribute("color");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Background")
                        {
                            chkBackgroundColor.IsChecked = Convert.ToBoolean(reader.GetAttribute("apply"));
                            txtBackgroundColor.Text = reader.GetAttribute("color");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Hover")
                        {
                            chkAddHover.IsChecked = Convert.ToBoolean(reader.GetAttribute("apply"));
                            txtHoverColorHex.Text = reader.GetAttribute("color");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "HoverBackground")
                        {
                            chkHoverBackgroundColor.IsChecked = Convert.ToBoolean(reader.GetAttribute("apply"));
                            txtHoverBackgroundColor.Text = reader.GetAttribute("color");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "CSSClassName")
                        {
                            reader.Read();
                            this.txtClassName.Text = reader.Value;
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ImageAsBase64")
                        {
                            reader.Read();
                            this.chkImageAsBase64.IsChecked = Convert.ToBoolean(reader.Value);
                        }
                    }
                    // Closing releases the settings file once all nodes have been read.
                    reader.Close();
                }
            }
        }
    }
}
