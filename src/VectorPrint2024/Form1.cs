/*
 * Runs a print server from the system tray. The constructor starts an HTTP listener that reads
 * each request body, and responseHandler turns it into a DataPrint job. Once per id, the job
 * either writes a fixed byte sequence straight to a printer (type CAJON) or goes to Imprimir,
 * whose printDocument1.Print raises PrintPage. PrintPage walks the job's dato items in order and
 * draws each one from the top down, with yPos tracking the vertical position. The job, paper
 * width, font and cursor are shared form fields, so objDatos and papelSize must be set before
 * Print. The window hides on start and on close, and only the shutdown button exits.
 */
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace VectorPrint2024
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Paper name from the last job; PrintPage maps it to a drawing width stored in ancho.
        /// </summary>
        string papelSize;
        /// <summary>
        /// Job currently being handled; PrintPage reads its dato list, so it must be assigned
        /// before printDocument1.Print is called.
        /// </summary>
        DataPrint objDatos;
        /// <summary>
        /// Current drawing font, replaced by size and blond items with each replaced instance
        /// disposed; PrintPage resets it to 8-point regular at the start of every page.
        /// </summary>
        Font font;

        /// <summary>
        /// ListenAsync runs synchronously up to its first await, so the listener has already
        /// started when this call returns; its loop then continues while the form is built.
        /// </summary>
        public Form1()
        {
            ListenAsync();
            InitializeComponent();
        }

        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            System.Console.WriteLine("pasa");
            notifyIcon1.Text = "Hola";
            notifyIcon1.ShowBalloonTip(500);
        }

        /// <summary>
        /// Deserializes a request body into objDatos and dispatches it once per id. Returns true
        /// when the body was processed, including a null result or an already seen id. Returns
        /// false when any step throws, such as a missing tipoDocumento, a failed print or the
        /// IOException from AbrirCajonMonedero; ListenAsync turns false into a 500 status.
        /// </summary>
        private bool responseHandler(string sRespuesta)
        {
            try
            {
                this.consoleLog("Respuesta: " + sRespuesta);
                objDatos = JsonConvert.DeserializeObject<DataPrint>(sRespuesta);
                if (objDatos != null)
                {
                    System.Console.WriteLine(objDatos.papel);
                    papelSize = objDatos.papel;
                    System.Console.WriteLine("PTN / " + objDatos.papel + " " + objDatos.tipoDocumento + " " + objDatos.nombreImpresora);
                    System.Console.WriteLine(idsList.Contains(objDatos.id));
                    // The id is recorded before dispatch, so a second request with the same id is
                    // ignored even if the first attempt threw.
                    if (!idsList.Contains(objDatos.id))
                    {
                        idsList.Add(objDatos.id);
                        // Only the exact value CAJON takes the raw byte path; every other type is
                        // printed through printDocument1.
                        if (objDatos.tipoDocumento.Equals("CAJON"))
                        {
                            System.Console.WriteLine("entra cajon");
                            AbrirCajonMonedero();
                        }
                        else
                        {
                            Imprimir(objDatos.nombreImpresora);
                        }
                    }
                }
                return true;
            }
            catch (Exception z)
            {
                System.Console.WriteLine(z.ToString());
                return false;
            }



        }
        /// <summary>
        /// Serves requests one at a time: each iteration awaits a context, reads the whole body in
        /// the request's declared encoding, handles it, and closes the response before awaiting the
        /// next, so a long print delays later callers.
        /// </summary>
        private async void ListenAsync()
        {
            System.Console.WriteLine("listening...");

            System.Net.HttpListener httpListener = new System.Net.HttpListener();
            httpListener.Prefixes.Add("http://localhost:50001/");

            httpListener.Start();

            while (true)
            {
                var context = await httpListener.GetContextAsync();

                var request = context.Request;
                string text;
                using (var reader = new System.IO.StreamReader(request.InputStream,
                                                    request.ContentEncoding))
                {
                    text = reader.ReadToEnd();
                }
                System.Console.WriteLine(text);
                bool atendido = this.responseHandler(text);

                var response = context.Response;

                // 200 when responseHandler returned true, 500 when it caught an exception; the
                // body text is the same in both cases.
                int statusCode = atendido ? (int)HttpStatusCode.OK : (int)HttpStatusCode.InternalServerError;
                string responseString = "Hola mundo";

                // Construct a response.
                // enables CORS
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Methods", "POST, GET");
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);

                // Get a response stream and write the response to it.
                response.ContentLength64 = buffer.Length;
                response.StatusCode = statusCode;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
        }

        // DLL libraries used to manage file open and send raw data to printer
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        /// <summary>
        /// Set only by the shutdown button; while false, FormClosing cancels the close and hides
        /// the window instead.
        /// </summary>
        private bool cierreFinal = false;
        /// <summary>
        /// Resolves the target printer and prints the current job. A null name prints nothing. An
        /// empty name uses the default printer. Any other name is matched case-insensitively
        /// against installed printers, falling back to the default when none matches.
        /// </summary>
        private void Imprimir(String nombreImpresora)
        {
            if (nombreImpresora != null)
            {
                if (nombreImpresora.Equals(""))
                {
                    nombreImpresora = getDefaultPrinter();
                }
                else
                {
                    String printerValid = existPrinter(nombreImpresora);
                    if (!printerValid.Equals(""))
                    {
                        nombreImpresora = printerValid;
                    }
                    else
                    {
                        nombreImpresora = getDefaultPrinter();
                    }
                }
                System.Console.WriteLine(nombreImpresora);
                // Assigned after the lookups because existPrinter and getDefaultPrinter overwrite
                // PrinterName while scanning installed printers.
                printDocument1.PrinterSettings.PrinterName = nombreImpresora;
                // PaperSize is in hundredths of an inch, so this asks for a page 3 inches wide and
                // 1400 inches tall; PrintPage never sets HasMorePages, so the whole job must fit
                // on this one page.
                printDocument1.DefaultPageSettings.PaperSize = new PaperSize("Legal", 300, 140000);
                System.Console.WriteLine(printDocument1.DefaultPageSettings.PaperSize.ToString());
                printDocument1.Print();
                notifyIcon1.BalloonTipText = "Impresion enviada a " + nombreImpresora;
                notifyIcon1.ShowBalloonTip(500);
            }
        }
        /// <summary>
        /// Last logo URL downloaded; kept across jobs so a repeated logo is read from the temporary
        /// file instead of being downloaded again.
        /// </summary>
        string urlLogo = string.Empty;
        /// <summary>
        /// ancho is the drawing width chosen from papelSize; yPos is the vertical cursor, reset per
        /// page and advanced by every drawn item.
        /// </summary>
        int ancho = 0, yPos = 0;
        /// <summary>
        /// Draws objDatos.dato in order on a single page; each item either changes the font or
        /// draws at yPos and moves yPos down. The usual step is (int)(font.Size * 1.5), so an
        /// 8-point font advances 12 units per line.
        /// </summary>
        private void printDocument1_PrintPage(object sender, PrintPageEventArgs e)
        {
            font?.Dispose();
            font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
            StringFormat strFormatCenter = new StringFormat();
            StringFormat strFormatLeft = new StringFormat();
            yPos = 0;
            // 80mm maps to 280 and 57mm to 217; 55mm, any other value and null all map to 210.
            if (papelSize == "rollo 80mm")
            {
                ancho = 280;
            }
            else if (papelSize == "rollo 57mm")
            {
                ancho = 217;
            }
            else if (papelSize == "rollo 55mm")
            {
                ancho = 210;
            }
            else
            {
                ancho = 210;
            }


            strFormatCenter.LineAlignment = StringAlignment.Center;
            strFormatCenter.Alignment = StringAlignment.Center;
            foreach (Dato item in objDatos.dato)
            {
                if (item.type.Equals("size"))
                {
                    // Builds a fresh regular font of the parsed size, so an earlier bold setting
                    // is dropped; a non-integer value makes int.Parse throw.
                    font.Dispose();
                    font = new Font(FontFamily.GenericSansSerif, int.Parse(item.value));
                }
                else if (item.type.Equals("blond"))
                {
                    // The old font is kept until the new one has been derived from it, then
                    // disposed; any value other than 1 returns to regular at the same size.
                    Font anterior = font;
                    if (item.value.Equals("1"))
                    {
                        font = new Font(font, FontStyle.Bold);
                    }
                    else
                    {
                        font = new Font(font, FontStyle.Regular);
                    }
                    anterior.Dispose();
                }
                else if (item.type.Equals("LOGO"))
                {
                    // Downloads only when the URL differs from the last logo; the same URL reuses
                    // the cached file and draws nothing if that file no longer exists.
                    if (!urlLogo.Equals(item.value))
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(new Uri(item.value), Path.GetTempPath() + "/logo.bmp");
                            urlLogo = item.value;
                            using (Image logo = Image.FromFile(Path.GetTempPath() + "/logo.bmp"))
                            {
                                imprimirImagen(logo, e);
                            }
                        }
                    }
                    else
                    {
                        if (File.Exists(Path.GetTempPath() + "/logo.bmp"))
                        {
                            using (Image logo = Image.FromFile(Path.GetTempPath() + "/logo.bmp"))
                            {
                                imprimirImagen(logo, e);
                            }
                        }
                    }



                }
                else if (item.type.Equals("QR"))
                {
                    using (Image qr = GenerateQRCode(item.value))
                    {
                        imprimirImagen(qr, e);
                    }
                }
                else if (item.type.Equals("text-center") || item.type.Equals("text"))
                {
                    // Each newline-separated line is wrapped on its own; runs of spaces collapse
                    // because blank words are dropped.
                    string[] lines = item.value.Split(new char[] { '\n' });
                    foreach (string line in lines)
                    {

                        string linea = "";

                        System.Console.WriteLine(line);

                        var palabras = line.Split(new char[] { ' ' });

                        List<string> final = new List<string>();

                        foreach (var palabra in palabras)
                        {
                            if (!palabra.Trim().Equals(""))
                            {
                                final.Add(palabra);
                            }
                        }

                        // Greedy wrap: a word is appended while the measured line stays within
                        // ancho, and when adding it would exceed ancho the line so far is drawn
                        // and restarted. Each word is prefixed with a space, so every drawn line
                        // begins with one, and a single word wider than ancho is never split.
                        final.ForEach(palabra =>
                        {

                            if (e.Graphics.MeasureString(linea + " " + palabra, font).Width > ancho)
                            {
                                if (!linea.Trim().Equals(""))
                                {
                                    if (item.type.Equals("text-center"))
                                    {
                                        e.Graphics.DrawString(linea, font, Brushes.Black, new Rectangle(0, yPos,
                                        ancho, (int)(font.Size + 2)), strFormatCenter);
                                    }
                                    else
                                    {
                                        e.Graphics.DrawString(linea, font, Brushes.Black, 0, yPos, strFormatLeft);
                                    }
                                    yPos = yPos + (int)(font.Size + font.Size / 2);
                                    linea = "";
                                }
                            }
                            linea = linea + " " + palabra;

                        });

                        // Flushes the remainder; an empty source line still advances yPos below,
                        // leaving a blank line.
                        if (!linea.Trim().Equals(""))
                        {
                            if (item.type.Equals("text-center"))
                            {
                                e.Graphics.DrawString(linea, font, Brushes.Black, new Rectangle(0, yPos,
                                ancho, (int)(font.Size) + 2), strFormatCenter);
                            }
                            else
                            {
                                e.Graphics.DrawString(linea, font, Brushes.Black, 0, yPos, strFormatLeft);
                            }
                        }
                        else
                        {
                            e.Graphics.DrawString("", font, Brushes.Black, 0, yPos, strFormatLeft);
                        }

                        yPos = yPos + (int)(font.Size + font.Size / 2);
                    }
                }
                else if (item.type.Equals("text-col"))
                {
                    // Columns are tab-separated. With an 8-point font perChar is 4 and startCenter
                    // is 20, the left offset of the middle column.
                    string[] positions = item.value.Split(new char[] { '\t' });
                    int perChar = (int)(font.Size / 2f);
                    int startCenter = perChar * 5;
                    int anchoCenter = 0;
                    int perXcharsize_col = ancho / perChar;
                    // Three columns: the first at the left edge, the third right-aligned to ancho,
                    // and the middle limited to anchoCenter, the space between startCenter and the
                    // third. If the third measures 25 with ancho 280, anchoCenter is 280 - 25 - 20
                    // = 235.
                    if (positions.Length == 3)
                    {
                        anchoCenter = ancho - (int)(e.Graphics.MeasureString(positions[2], font).Width) - startCenter;
                        e.Graphics.DrawString(positions[0], font, Brushes.Black, 0, yPos, new StringFormat());
                        e.Graphics.DrawString(positions[2], font, Brushes.Black, ancho - e.Graphics.MeasureString(positions[2], font).Width, yPos, new StringFormat());

                        // A first column of digits only, which includes an empty one, gets a
                        // left-aligned middle that wraps within anchoCenter and advances yPos per
                        // wrapped line; otherwise the middle is centered in a box shifted right by
                        // four more perChar.
                        if (positions[0].All(char.IsNumber))
                        {
                            if (e.Graphics.MeasureString(positions[1], font).Width > anchoCenter)
                            {
                                var palabras = positions[1].Split(new char[] { ' ' });
                                String texto = "";
                                foreach (String palabra in palabras)
                                {
                                    if (e.Graphics.MeasureString(texto + " " + palabra, font).Width > anchoCenter)
                                    {
                                        if (!texto.Trim().Equals(""))
                                        {

                                            e.Graphics.DrawString(texto, font, Brushes.Black, startCenter, yPos, strFormatLeft);
                                            yPos = yPos + (int)(font.Size + font.Size / 2);
                                            texto = "";

                                        }
                                    }
                                    texto = texto + " " + palabra;

                                }
                                e.Graphics.DrawString(texto, font, Brushes.Black, startCenter, yPos, strFormatLeft);
                            }
                            else
                            {
                                e.Graphics.DrawString(positions[1], font, Brushes.Black, startCenter, yPos, new StringFormat());
                            }
                        }
                        else
                        {
                            e.Graphics.DrawString(positions[1], font, Brushes.Black, new Rectangle(startCenter + (perChar * 4), yPos + 2,
                            anchoCenter, (int)(font.Size) + 2), strFormatCenter);
                        }
                    }
                    else
                    {
                        // Any count other than three: the first column goes at the left, a second,
                        // if present, is right-aligned to ancho, and later columns are not drawn.
                        e.Graphics.DrawString(positions[0], font, Brushes.Black, 0, yPos, new StringFormat());
                        if (positions.Length > 1)
                            e.Graphics.DrawString(positions[1], font, Brushes.Black, ancho - e.Graphics.MeasureString(positions[1], font).Width, yPos, new StringFormat());
                    }


                    yPos = yPos + (int)(font.Size + font.Size / 2);
                }
                else if (item.type.Equals("img"))
                {
                    // Unlike LOGO, an img item is downloaded again every time into its own
                    // temporary file.
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(new Uri(item.value), Path.GetTempPath() + "/img.bmp");
                        using (Image img = Image.FromFile(Path.GetTempPath() + "/img.bmp"))
                        {
                            imprimirImagen(img, e);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Scales the image to the full width ancho, keeping its aspect ratio, then moves yPos
        /// below it plus one text line. A 560 by 200 image at ancho 280 is drawn 100 high, and with
        /// an 8-point font yPos advances 112.
        /// </summary>
        private void imprimirImagen(Image imagen, PrintPageEventArgs e)
        {
            int altoActual = imagen.Height * ancho / imagen.Width;
            e.Graphics.DrawImage(imagen,
                            0, yPos, ancho, altoActual);
            yPos = yPos + altoActual + (int)(font.Size + font.Size / 2);
        }
        /// <summary>
        /// Resolves the printer like Imprimir, except that a null name is treated as empty. It then
        /// opens the printer's share path on this machine as a file and writes a fixed five-byte
        /// sequence to it directly, bypassing printDocument1.
        /// </summary>
        public void AbrirCajonMonedero()
        {
            var printerName = existPrinter(objDatos.nombreImpresora ?? "");
            if (printerName.Equals(""))
            {
                printerName = getDefaultPrinter();
            }
            string printerPath = @"\\" + Environment.MachineName + "\\" + printerName;

            // Open the printer as a generic file
            SafeFileHandle printerHandle = CreateFile(printerPath, System.IO.FileAccess.Write, 0, IntPtr.Zero,
                        System.IO.FileMode.OpenOrCreate, 0, IntPtr.Zero);
            // The exception propagates to responseHandler, which reports the request as failed.
            if (printerHandle.IsInvalid)  // Open file failed
                throw new IOException("Error abriendo impresora");
            else
            {
                FileStream fs = new FileStream(printerHandle, System.IO.FileAccess.ReadWrite);

                fs.WriteByte(Convert.ToByte(27));
                fs.WriteByte(Convert.ToByte('p'));
                fs.WriteByte(Convert.ToByte(0));
                fs.WriteByte(Convert.ToByte(60));
                fs.WriteByte(Convert.ToByte(240));

                fs.Dispose();
            }
        }

        /// <summary>
        /// Finds the default by assigning each installed name to printDocument1 and testing
        /// IsDefaultPrinter. Returns an empty string when none is default, leaving PrinterName set
        /// to the last name tried.
        /// </summary>
        public String getDefaultPrinter()
        {
            foreach (var impresoraEncontrada in PrinterSettings.InstalledPrinters)
            {
                printDocument1.PrinterSettings.PrinterName = impresoraEncontrada.ToString();
                if (printDocument1.PrinterSettings.IsDefaultPrinter)
                {
                    return impresoraEncontrada.ToString();
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Case-insensitive match against installed printers, returning the installed spelling or
        /// an empty string; callers pass a non-null name, and the scan changes printDocument1's
        /// PrinterName as it goes.
        /// </summary>
        public String existPrinter(String nombreImpresora)
        {
            foreach (var impresoraEncontrada in PrinterSettings.InstalledPrinters)
            {
                printDocument1.PrinterSettings.PrinterName = impresoraEncontrada.ToString();
                if (nombreImpresora.ToUpper().Equals(impresoraEncontrada.ToString().ToUpper()))
                {
                    return impresoraEncontrada.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Renders the text with QRCoder at the lowest error-correction level and 20 pixels per
        /// module, writes it to a temporary file and loads it back; the caller disposes the
        /// returned image.
        /// </summary>
        public Image GenerateQRCode(string code)
        {
            using (QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(code, QRCoder.QRCodeGenerator.ECCLevel.L))
            using (var qrCode = new QRCoder.QRCode(qrCodeData))
            using (var qrCodeAsBitmap = qrCode.GetGraphic(20))
            {
                qrCodeAsBitmap.Save(Path.GetTempPath() + "/qr.png", System.Drawing.Imaging.ImageFormat.Bmp);
            }
            return Image.FromFile(Path.GetTempPath() + "/qr.png");
        }
        /// <summary>
        /// Replaces the log box contents, so only the latest request body is shown.
        /// </summary>
        public void consoleLog(String texto)
        {
            txtLog.Text = texto;
        }
        /// <summary>
        /// Makes the tray icon visible and shows the balloon announcing the server is active;
        /// called when the form is first shown.
        /// </summary>
        public void notificacionInicio()
        {
            notifyIcon1.BalloonTipText = "Servidor de impresion Activo";
            notifyIcon1.Visible = true;
            notifyIcon1.ShowBalloonTip(500);
        }

        /// <summary>
        /// Brings the hidden window back from the tray and restores it if minimized.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
        }
        private void ocultaForm()
        {
            WindowState = FormWindowState.Minimized;
            this.Hide();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {


        }

        /// <summary>
        /// Unless the shutdown button set cierreFinal, closing is cancelled and the window is
        /// hidden, so the listener keeps running.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!cierreFinal)
            {
                e.Cancel = true;
                ocultaForm();
            }

        }

        /// <summary>
        /// Ids already dispatched; the list lives for the whole process, so a repeated id is never
        /// dispatched twice.
        /// </summary>
        private List<String> idsList = new List<string>();

        /// <summary>
        /// Hides the form right after its first display so the server starts in the tray.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
            this.Hide();
            notificacionInicio();
        }

        /// <summary>
        /// cierreFinal is set before Application.Exit because Exit raises FormClosing, which would
        /// otherwise cancel the shutdown.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            System.Console.WriteLine("Entra....");
            cierreFinal = true;
            Application.Exit();
        }
    }
}
