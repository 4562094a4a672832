/*
 * Runs the built server end to end and checks only what it does from outside. Each test launches
 * the program under Mono with a preloaded kernel32 stub and its own drawer folder, posts JSON jobs
 * over HTTP, then inspects the results through CUPS job counts, the newest cups-pdf file,
 * pdftotext and pdfimages output, drawer files and xdotool window searches. The constructor starts
 * the process and waits for its start-up balloon, and Dispose kills it and deletes the drawer
 * folder. xUnit creates a fresh instance per test, and parallel runs are disabled because every
 * test shares port 50001, the PDF folder and the display.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VectorPrint2024.Tests
{
    // Each test starts the built VectorPrint2024.exe under Mono and sends it jobs as the point-of-sale page does.
    // Needs what .ci/run starts: a display with a tray (Xvfb, trayer) and a window manager (openbox),
    // CUPS with a cups-pdf queue as the default printer and a second cups-pdf queue "Cocina".
    public class ServidorTests : IDisposable
    {
        const string Url = "http://localhost:50001/";
        /// <summary>
        /// Five directory levels above the test output folder; used only to find the stubs folder.
        /// </summary>
        static readonly string raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// EsperarPdf returns the most recently written PDF in this folder.
        /// </summary>
        static readonly string carpetaPdf = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
        /// <summary>
        /// A new GUID per instance keeps each test's drawer files apart; the program gets it as
        /// CAJON_DIR.
        /// </summary>
        readonly string carpetaCajon = Path.Combine(Path.GetTempPath(), "cajon-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written from the process's event threads, so every read and write takes this lock.
        /// </summary>
        readonly StringBuilder salida = new StringBuilder();
        Process programa;

        public ServidorTests()
        {
            Directory.CreateDirectory(carpetaCajon);
            Iniciar();
        }

        void Iniciar()
        {
            var inicio = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VectorPrint2024.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            inicio.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(raiz, "stubs", "kernel32", "libkernel32.so");
            // The drawer test reads one file per printer name from this folder.
            inicio.EnvironmentVariables["CAJON_DIR"] = carpetaCajon;
            programa = Process.Start(inicio);
            // Both streams land in salida so tests can search the program's output for exception
            // text.
            programa.OutputDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
            programa.ErrorDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
            programa.BeginOutputReadLine();
            programa.BeginErrorReadLine();
            // Jobs go out once the start-up balloon shows: a request while the window is being mapped makes the race
            // in Ventana_SeMuestraDesdeLaBandejaSeOcultaAlCerrarYSeApaga more likely.
            Assert.True(Esperar(() => Ventana("Servidor de impresion Activo"), 30), "no aparece el aviso de inicio");
        }

        public void Dispose()
        {
            // The shutdown test leaves the process already exited, so Kill runs only if it is
            // still alive.
            if (!programa.HasExited) programa.Kill();
            programa.WaitForExit();
            Directory.Delete(carpetaCajon, true);
        }

        [Fact]
        public void Inicio_RespondeConCorsYAvisaEnLaBandeja()
        {
            using (var cliente = new WebClient())
            {
                // An empty body still gets the greeting; the CORS header lets the point-of-sale
                // page read the reply from another origin.
                Assert.Equal("Hola mundo", cliente.UploadString(Url, ""));
                Assert.Equal("*", cliente.ResponseHeaders["Access-Control-Allow-Origin"]);
            }
            Assert.True(Esperar(() => Ventana("Servidor de impresion Activo"), 10));
        }

        [Fact]
        public void Ticket_LlegaAlPdfUnaSolaVezPorId()
        {
            string cola = ColaPredeterminada();
            // Counts jobs in every state before sending, giving a baseline for both the wait and
            // the duplicate check.
            int antes = Trabajos(cola, "all");
            string ticket = Ticket("t1", "", D("size", "10"), D("blond", "1"), D("text-center", "TIENDA PRUEBA"), D("blond", "0"),
                D("text", "Linea uno\nLinea dos"), D("text-col", "2\tCafe americano\t$50"));

            Assert.Equal("Hola mundo", Enviar(ticket));
            // -layout keeps each row's column text on one line, and the trailing '-' sends the
            // text to stdout, which Ejecutar returns.
            string texto = Ejecutar("pdftotext", "-layout \"" + EsperarPdf(cola, antes) + "\" -");
            foreach (string palabra in new[] { "TIENDA PRUEBA", "Linea uno", "Linea dos", "Cafe americano", "$50" })
                Assert.Contains(palabra, texto);
            Assert.True(Esperar(() => Ventana("Impresion enviada a " + cola), 10));

            // The same id is sent again; after a five-second pause the queue must still hold
            // exactly one job more than the baseline.
            Enviar(ticket);
            Thread.Sleep(5000);
            Assert.Equal(antes + 1, Trabajos(cola, "all"));
            // Exceptions the program survives would show only in its captured output.
            Assert.DoesNotContain("Exception", Salida());
        }

        [Fact]
        public void Impresora_PorNombreSinMayusculasODesconocidaALaPredeterminada()
        {
            string cola = ColaPredeterminada();
            int cocina = Trabajos("Cocina", "all"), predeterminada = Trabajos(cola, "all");

            // The mixed-case name must still reach the Cocina queue, and an unknown name must
            // reach the default queue.
            Enviar(Ticket("c1", "cOCINA", D("text", "para cocina")));
            EsperarPdf("Cocina", cocina);
            Enviar(Ticket("c2", "NoExiste", D("text", "sin impresora")));
            EsperarPdf(cola, predeterminada);
            // Cocina grew by exactly one, so the unknown-name job did not land there.
            Assert.Equal(cocina + 1, Trabajos("Cocina", "all"));
        }

        [Fact]
        public void Imagenes_QrLogoEImgLleganAlPdf()
        {
            byte[] png;
            // A 40x20 solid red PNG kept in memory and served for both image URLs.
            using (var imagen = new Bitmap(40, 20))
            using (var memoria = new MemoryStream())
            {
                using (var g = Graphics.FromImage(imagen)) g.Clear(Color.Red);
                imagen.Save(memoria, ImageFormat.Png);
                png = memoria.ToArray();
            }
            var servidor = new HttpListener();
            servidor.Prefixes.Add("http://localhost:50002/");
            servidor.Start();
            // Answers every request with the PNG whatever the path; the Stop in finally makes the
            // blocking GetContext throw, which ends this task.
            Task.Run(() =>
            {
                while (servidor.IsListening)
                {
                    var contexto = servidor.GetContext();
                    contexto.Response.OutputStream.Write(png, 0, png.Length);
                    contexto.Response.Close();
                }
            });
            try
            {
                string cola = ColaPredeterminada();
                int antes = Trabajos(cola, "all");
                Enviar(Ticket("i1", "", D("LOGO", "http://localhost:50002/logo.png"), D("QR", "https://ejemplo.mx/ticket/1"),
                    D("img", "http://localhost:50002/img.png")));
                string lista = Ejecutar("pdfimages", "-list \"" + EsperarPdf(cola, antes) + "\"");
                // pdfimages -list prints one row per embedded image, so exactly three rows mean
                // the logo, the QR code and img each became an image.
                Assert.Equal(3, lista.Split('\n').Count(l => l.Contains(" image ")));
            }
            finally
            {
                servidor.Stop();
            }
        }

        [Fact]
        public void Cajon_RecibeLaSecuenciaDeAperturaEnLaImpresoraPedida()
        {
            var apertura = new byte[] { 0x1B, 0x70, 0x00, 0x3C, 0xF0 };
            // A drawer job has no dato list; an empty printer name must write the bytes to a file
            // named after the default queue.
            Enviar(JsonConvert.SerializeObject(new DataPrint { id = "k1", papel = "rollo 57mm", tipoDocumento = "CAJON", nombreImpresora = "" }));
            Assert.Equal(apertura, File.ReadAllBytes(Path.Combine(carpetaCajon, ColaPredeterminada())));

            Enviar(JsonConvert.SerializeObject(new DataPrint { id = "k2", papel = "rollo 57mm", tipoDocumento = "CAJON", nombreImpresora = "Cocina" }));
            Assert.Equal(apertura, File.ReadAllBytes(Path.Combine(carpetaCajon, "Cocina")));
            Assert.DoesNotContain("Exception", Salida());
        }

        [Fact]
        public void Ventana_SeMuestraDesdeLaBandejaSeOcultaAlCerrarYSeApaga()
        {
            // Mono raises Shown while it waits for the window manager to map the window; when openbox answers late,
            // Form1_Shown hides a window not yet mapped and openbox then shows it. Start again, at most twice.
            for (int intento = 0; intento < 2 && !Esperar(() => !Ventana("Servidor de Impresora"), 10); intento++)
            {
                // Iniciar waits for the start-up balloon again before the loop rechecks that the
                // window is hidden.
                programa.Kill();
                programa.WaitForExit();
                Iniciar();
            }
            Assert.True(Esperar(() => !Ventana("Servidor de Impresora"), 10));
            // Repeats a double-click followed by a two-second check until the window shows or
            // twenty seconds pass.
            Assert.True(Esperar(() => { DobleClicEnBandeja(); return Esperar(() => Ventana("Servidor de Impresora"), 2); }, 20));

            // Closing through the window manager must only hide the window; the empty post that
            // follows checks that the server still answers.
            Ejecutar("wmctrl", "-c \"Servidor de Impresora\"");
            Assert.True(Esperar(() => !Ventana("Servidor de Impresora"), 10));
            Assert.Equal("Hola mundo", Enviar(""));

            DobleClicEnBandeja();
            Assert.True(Esperar(() => Ventana("Servidor de Impresora"), 10));
            // Clicks inside the visible window titled exactly "Apagar Servidor"; the program must
            // then exit within 90 seconds.
            Ejecutar("xdotool", "search --onlyvisible --name \"^Apagar Servidor$\" mousemove --window %1 20 10 click 1");
            Assert.True(programa.WaitForExit(90000));
        }

        static Dato D(string type, string value)
        {
            return new Dato { type = type, value = value };
        }

        static string Ticket(string id, string nombreImpresora, params Dato[] dato)
        {
            // Every ticket uses type TICKET and paper "rollo 57mm", so tests vary only the id,
            // printer and entries.
            return JsonConvert.SerializeObject(new DataPrint
            {
                id = id,
                papel = "rollo 57mm",
                tipoDocumento = "TICKET",
                nombreImpresora = nombreImpresora,
                dato = dato.ToList()
            });
        }

        static string Enviar(string cuerpo)
        {
            // A new WebClient per call posts the body and returns the response text, throwing on
            // HTTP errors.
            using (var cliente = new WebClient())
            {
                return cliente.UploadString(Url, cuerpo);
            }
        }

        string Salida()
        {
            lock (salida) return salida.ToString();
        }

        /// <summary>
        /// Polls every 250 ms and checks the condition at least once; the deadline is tested only
        /// after a failed check, so 10 seconds allows about 40 polls.
        /// </summary>
        static bool Esperar(Func<bool> condicion, int segundos)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion())
            {
                if (DateTime.Now > limite) return false;
                Thread.Sleep(250);
            }
            return true;
        }

        static string Ejecutar(string programa, string argumentos)
        {
            var inicio = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var proceso = Process.Start(inicio))
            {
                // Reads stdout to the end before WaitForExit so a full pipe cannot stall the
                // child; stderr is not captured.
                string texto = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                return texto;
            }
        }

        static bool Ventana(string nombre)
        {
            // The ^ and $ anchors make the title match exact, and empty output means no visible
            // window has that title.
            return Ejecutar("xdotool", "search --onlyvisible --name \"^" + nombre + "$\"").Trim() != "";
        }

        static void DobleClicEnBandeja()
        {
            // Double-clicks at 12,12 inside the window titled exactly "panel", with 100 ms between
            // the two clicks.
            Ejecutar("xdotool", "search --name \"^panel$\" mousemove --window %1 12 12 click --repeat 2 --delay 100 1");
        }

        static string ColaPredeterminada()
        {
            // lpstat -d prints a label followed by a colon, so the queue name is the trimmed text
            // after the last colon.
            return Ejecutar("lpstat", "-d").Split(':').Last().Trim();
        }

        static int Trabajos(string cola, string cuales)
        {
            // Counts lines starting with the queue name plus '-', the job-id form, for example
            // "Cocina-12"; a queue named "Cocina2" does not match.
            return Ejecutar("lpstat", "-W " + cuales + " -o " + cola).Split('\n').Count(l => l.StartsWith(cola + "-"));
        }

        static string EsperarPdf(string cola, int antes)
        {
            // Waits up to 60 seconds for the completed count to pass the baseline, then takes the
            // newest PDF in carpetaPdf.
            Assert.True(Esperar(() => Trabajos(cola, "completed") > antes, 60), "no llega el trabajo a " + cola);
            return new DirectoryInfo(carpetaPdf).GetFiles("*.pdf").OrderBy(f => f.LastWriteTime).Last().FullName;
        }
    }
}
