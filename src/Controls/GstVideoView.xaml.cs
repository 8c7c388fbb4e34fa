/*
 * Plays a network video stream through the FFME MediaElement named Media in the XAML, with a
 * separate GStreamer pipeline path alongside it. Start opens SourceUrl and plays it, Stop stops
 * and closes it, and the Unloaded event calls Stop. StartPipeline and StartUdpPipeline each
 * create the pipeline held in _pipeline and set it playing, and StopPipeline tears down whichever
 * one exists. StartUdpPipeline also adds a bus signal watch and handler that StopPipeline removes.
 * Both GStreamer starts return early while _pipeline is set, so StopPipeline must run before
 * either can build a new pipeline.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenTK.Graphics.ES30;
using Unosquare.FFME;

namespace OperationControl.Controls
{

    public partial class GstVideoView : UserControl
    {
        public static readonly DependencyProperty HostProperty =
            DependencyProperty.Register(nameof(Host), typeof(string), typeof(GstVideoView),
                new PropertyMetadata("0.0.0.0", OnEndpointChanged));

        /// <summary>
        /// Port defaults to 5000, the same port written into the default SourceUrl, but the two are
        /// separate values and changing one does not change the other.
        /// </summary>
        public static readonly DependencyProperty PortProperty =
            DependencyProperty.Register(nameof(Port), typeof(int), typeof(GstVideoView),
                new PropertyMetadata(5000, OnEndpointChanged));


        /// <summary>
        /// Non-null means a pipeline exists: both start methods use it as their guard and
        /// StopPipeline resets it to null.
        /// </summary>
        private Gst.Pipeline _pipeline;
        private Gst.Element _videoSink;
        /// <summary>
        /// Kept so StopPipeline can unsubscribe the same handler and dispose the bus it came from.
        /// </summary>
        private Gst.Bus _bus;

        public string Host
        {
            get => (string)GetValue(HostProperty);
            set => SetValue(HostProperty, value);
        }
        public int Port
        {
            get => (int)GetValue(PortProperty);
            set => SetValue(PortProperty, value);
        }

        private static void OnEndpointChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var v = (GstVideoView)d;
            if (v.IsLoaded)
            {
            }
        }

        /// <summary>
        /// Read only when Start opens the media, so a new value takes effect after Stop and then
        /// Start.
        /// </summary>
        public string SourceUrl { get; set; } = "udp://0.0.0.0:5000";



        public GstVideoView()
        {
            InitializeComponent();

            InitGStreamer();
            Loaded += (_, _) =>
            {
            };
            // Stop is async void, so this handler returns before the media has closed; any
            // exception is caught and logged inside Stop.
            Unloaded += (_, _) => Stop();
        }

        private void InitGStreamer()
        {
        }

        /// <summary>
        /// Cria e inicia um pipeline simples apenas para checar se GST está ativo.
        /// </summary>
        public void StartPipeline()
        {
            // Returns quietly when either start method has already built a pipeline.
            if (_pipeline != null) return;

            _pipeline = new Gst.Pipeline();

            // Elementos básicos: fonte -> converter -> sink
            var src = Gst.ElementFactory.Make("videotestsrc", "src");
            var conv = Gst.ElementFactory.Make("videoconvert", "conv");
            var sink = Gst.ElementFactory.Make("autovideosink", "sink");
            // ElementFactory.Make gives null when the named element factory is not available, so
            // one missing plugin stops the build here.
            if (src == null || conv == null || sink == null)
                throw new Exception("Falha ao criar algum elemento do pipeline.");

            // Elements must share a parent bin before GStreamer will link them, so adding comes
            // before linking.
            _pipeline.Add(src);
            _pipeline.Add(conv);
            _pipeline.Add(sink);

            // The || stops at the first failed link. After either exception _pipeline stays set,
            // so later start calls return at the guard until StopPipeline runs.
            if (!src.Link(conv) || !conv.Link(sink))
                throw new Exception("Falha ao linkar o pipeline.");

            // No bus or sink is stored on this path, so StopPipeline only sets the state to Null and
            // disposes the pipeline.
            _pipeline.SetState(Gst.State.Playing);
        }


        public void StartUdpPipeline()
        {
            if (_pipeline != null) return;

            string launch =
                $"udpsrc port={Port} " +
                "caps = application/x-rtp, media=video, encoding-name=H264, payload=96 ! " +
                "rtph264depay ! h264parse ! avdec_h264 ! videoconvert ! " +
                "d3d11videosink name=vsink sync=false";


            _pipeline = (Gst.Pipeline)Gst.Parse.Launch(launch);

            if (_pipeline == null)
                throw new InvalidOperationException("Falha ao criar pipeline GStreamer.");

            _videoSink = _pipeline.GetChildByName("vsink") as Gst.Element;

            if (_videoSink == null)
                throw new InvalidOperationException("Não foi possível encontrar o elemento 'vsink' no pipeline.");

            GstVideo.VideoOverlay overlay = _videoSink as GstVideo.VideoOverlay;
            if (overlay == null)
                throw new InvalidOperationException("O sink não implementa VideoOverlay.");

            // The sink draws into this control's window, within the control's bounds, instead of
            // opening a window of its own.
            var janela = Window.GetWindow(this);
            overlay.WindowHandle = new System.Windows.Interop.WindowInteropHelper(janela).Handle;
            var origem = TransformToAncestor(janela).Transform(new Point(0, 0));
            overlay.SetRenderRectangle((int)origem.X, (int)origem.Y, (int)ActualWidth, (int)ActualHeight);

            // Bus para mensagens
            _bus = _pipeline.GetBus();
            // Without a signal watch the bus does not raise OnMessage; GStreamer delivers these
            // signals through the GLib main context.
            _bus.AddSignalWatch();  // habilita emissão de sinais
            _bus.OnMessage += OnBusMessage;

            _pipeline.SetState(Gst.State.Playing);
        }


        public void StopPipeline()
        {
            if (_pipeline == null) return;
            // Moving to Null first stops the streaming before the handler is detached and the
            // objects are disposed.
            _pipeline.SetState(Gst.State.Null);

            if (_bus != null)
            {
                _bus.OnMessage -= OnBusMessage;
                _bus.RemoveSignalWatch();
                _bus.Dispose();
                _bus = null;
            }

            _pipeline.Dispose();
            _pipeline = null;
            _videoSink = null;
        }

        /// <summary>
        /// Only Error and end-of-stream messages are written out; every other message type is
        /// ignored.
        /// </summary>
        private void OnBusMessage(object sender, Gst.Bus.MessageSignalArgs e)
        {
            // Em erro, mostre logs/diagnóstico
            switch (e.Message.Type)
            {
                case Gst.MessageType.Error:
                    Console.WriteLine($"[GST ERROR] {e.Message}");
                    break;

                case Gst.MessageType.Eos:
                    Console.WriteLine("[GST] End of stream");
                    break;
            }
        }

        public async Task Start()
        {
            try
            {
                // An already open stream is left as it is, so switching to another URL needs Stop
                // first.
                if (Media.IsOpen) return;

                // Open and Play are awaited in order. A failure in either is logged to debug
                // output and swallowed, so the caller's await completes normally even if nothing
                // plays.
                await Media.Open(new Uri(SourceUrl));
                await Media.Play();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FFME] Erro ao iniciar vídeo: {ex}");
            }
        }

        /// <summary>Interrompe e fecha o vídeo.</summary>
        public async void Stop()
        {
            try
            {
                // Does nothing when no media is open; Stop comes before Close.
                if (Media.IsOpen)
                {
                    await Media.Stop();
                    await Media.Close();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FFME] Erro ao parar vídeo: {ex}");
            }
        }
    }
}
