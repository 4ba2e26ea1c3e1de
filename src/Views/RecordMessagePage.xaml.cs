/*
 * Records a voice message of up to 30 seconds with the Plugin.Maui.Audio recorder, then lets the
 * user play it back, discard it, or open a popup to send it. The record button's Text doubles as
 * the page state: the blinking "" / "●" glyphs while recording, "▶" and "⏸" for playback, and the
 * microphone glyph when nothing has been recorded. Playback goes through the MediaElement shared
 * on App, and the App streaming and podcast players are paused first. The recorded file's path is
 * kept in App._archivorecordMessage. StopRecording sets it, and cancelling from the page or the
 * popup clears it.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Plugin.Maui.Audio;

namespace RadioOnline.Views
{
    public partial class RecordMessagePage : ContentPage
    {
        bool _isRecording;
        private readonly IAudioManager _audioManager;
        private readonly IAudioRecorder _audioRecorder;
        /// <summary>
        /// Set to true when this page pauses the App streaming player before recording or playback.
        /// </summary>
        private bool mediaPlayerStreamingStatus;
        /// <summary>
        /// Set to true when this page pauses the App podcast player before recording or playback.
        /// </summary>
        private bool mediaPlayerPodcastStatus;

        private IDispatcherTimer _timer;
        private IDispatcherTimer _blinkTimer;

        private CancellationTokenSource cancellationTokenSource;

        public RecordMessagePage()
        {
            InitializeComponent();

            cancellationTokenSource = new CancellationTokenSource();

            _audioManager = AudioManager.Current;
            _audioRecorder = _audioManager.CreateRecorder();

            // The shared player is given zero size and placed inside buttonRecord, so it sits in
            // the layout without taking visible space.
            App.mediaElementGrabacion.ShouldAutoPlay = false;
            App.mediaElementGrabacion.HeightRequest = 0;
            App.mediaElementGrabacion.WidthRequest = 0;
            buttonRecord.Children.Add(App.mediaElementGrabacion);
            // When playback reaches the end, the button goes back to "▶", so the next tap replays
            // the file from the page's play branch.
            App.mediaElementGrabacion.MediaEnded += (sender, e) =>
            {
                // Se ejecuta cuando termina el audio
                recordButton.Text = "▶";
                Console.WriteLine("Terminó la reproducción");
            };
            progressBar.ProgressColor = Color.FromArgb(App._color_primario);

        }

        private async void OnRecordButtonClicked(object sender, EventArgs e)
        {
            // Permission is requested on every tap, and a refusal ignores the tap entirely,
            // including a tap meant to stop a running recording.
            PermissionStatus status = await Permissions.RequestAsync<Permissions.Microphone>();

            if (status != PermissionStatus.Granted)
            {
                //We didn't get the permissions                    
                return;
            }

            // While recording, _isRecording decides the action, so the blinking text is never read
            // here. Example cycle: mic glyph → record; tap → stop, text "▶"; tap → play, "⏸"; tap
            // → pause, "▶".
            if (!_isRecording)
            {
                if (recordButton.Text == "▶") //Es decir, ligo a grabar el mensaje
                {
                    recordButton.Text = "⏸";
                    // The source is reassigned on each play tap, so it points at the latest
                    // recording's path.
                    App.mediaElementGrabacion.Source = MediaSource.FromFile(App._archivorecordMessage);

                    if (App.mediaElementStreaming.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
                    {
                        App.mediaElementStreaming.Pause();
                        mediaPlayerStreamingStatus = true;
                    }
                    if (App.mediaElementPodcast.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
                    {
                        App.mediaElementPodcast.Pause();
                        mediaPlayerPodcastStatus = true;
                    }
                    App.mediaElementGrabacion.Play();
                }
                else if (recordButton.Text == "⏸")
                {
                    recordButton.Text = "▶";
                    App.mediaElementGrabacion.Pause();
                }
                else
                {
                    // Any other text, such as the microphone glyph, means there is no recording
                    // yet, so other audio is paused and a new recording starts.
                    if (App.mediaElementStreaming.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
                    {
                        App.mediaElementStreaming.Pause();
                        mediaPlayerStreamingStatus = true;
                    }

                    if (App.mediaElementPodcast.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
                    {
                        App.mediaElementPodcast.Pause();
                        mediaPlayerPodcastStatus = true;
                    }

                    StartRecording();
                }
            }
            else
            {
                StopRecording();
            }

        }

        private void StartRecording()
        {
            _isRecording = true;
            recordButton.TextColor = Color.FromArgb(App._color_primario);
            recordButton.Text = "";
            recordButton.BackgroundColor = Colors.LightGray;
            opcionesGrabacion.IsVisible = false;
            progressBar.IsVisible = true;


            // The label, the progress bar and the local timeLeft all start from the same 30
            // seconds.
            timerLabel.Text = "30";

            // Crea y configura un temporizador que se actualiza cada segundo
            _audioRecorder.StartAsync();
            // timeLeft is captured by the tick handler below, so each recording gets its own fresh
            // countdown.
            int timeLeft = 30;
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (s, e) =>
            {
                timeLeft--;
                timerLabel.Text = timeLeft.ToString();
                // The 30.0 forces floating-point division. For example, after 6 ticks timeLeft is
                // 24, giving (30 - 24) / 30.0 = 0.2. Integer division would stay at 0 until the
                // end.
                progressBar.Progress = (30 - timeLeft) / 30.0;

                // On the 30th tick StopRecording runs, which also stops this timer, so the
                // countdown never goes negative.
                if (timeLeft <= 0)
                {
                    StopRecording();
                }
            };
            _timer.Start();


            // Crea y configura un temporizador que se actualiza cada 0.5 segundos
            _blinkTimer = Dispatcher.CreateTimer();
            _blinkTimer.Interval = TimeSpan.FromSeconds(0.5);
            // Each tick flips the button between the empty text and a red "●", so the first tick
            // after StartRecording shows the dot.
            _blinkTimer.Tick += async (s, e) =>
            {
                // Cambia el brillo del icono del micrófono aquí
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The text is read and written on the main thread at once, so no blink can be
                    // left queued to overwrite the glyph that StopRecording sets.
                    if (recordButton.Text == "")
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            recordButton.TextColor = Colors.Red;
                            recordButton.Text = "●";
                        });
                    }
                    else
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            recordButton.Text = "";
                        });
                    }
                });
            };
            _blinkTimer.Start();

        }


        private async void StopRecording()
        {
            _isRecording = false;

            // Both timers are stopped before the button is set to "▶", so a later countdown or
            // blink tick cannot overwrite it.
            _timer.Stop();
            _blinkTimer.Stop();

            recordButton.TextColor = Colors.White;
            recordButton.Text = "▶";
            timerLabel.Text = "";
            progressBar.IsVisible = false;

            //LIMPIA EL PROGRESS BAR
            progressBar.Progress = 0;
            opcionesGrabacion.IsVisible = true;
            labelAyuda.Text = "Click en Play para escuchar la grabación";



            // The UI is already reset before this await, so the page shows the playback state
            // while the recorder finishes.
            var audioRecordMessage = await _audioRecorder.StopAsync();
            // The path is stored only when the recorded audio is backed by a FileStream. Otherwise
            // the previous value of App._archivorecordMessage is kept. The stream is only opened
            // for its name, and is closed again.
            using var audioStream = audioRecordMessage.GetAudioStream();
            if (audioStream is FileStream audioRecordMessageStream)
            {
                App._archivorecordMessage = audioRecordMessageStream.Name;
            }
        }


        /// <summary>
        /// Returns the page to its starting state. The button shows the microphone glyph again, and
        /// the stored path is cleared, so the next tap starts a new recording.
        /// </summary>
        private async void CancelTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
        {
            _isRecording = false;
            recordButton.Text = "\uF130";
            recordButton.TextColor = Colors.White;
            recordButton.BackgroundColor = Color.FromArgb(App._color_primario);
            progressBar.IsVisible = false;
            opcionesGrabacion.IsVisible = false;
            App._archivorecordMessage = null;
            labelAyuda.Text = "Simplemente oprime el botón, habla y ¡listo!";

            string text = "La grabación se canceló y no se envió.";
            ToastDuration duration = ToastDuration.Long;
            double fontSize = 14;
            var toast = Toast.Make(text, duration, fontSize);
            // The toast is shown with the page's token source, created once in the constructor.
            await toast.Show(cancellationTokenSource.Token);
        }

        /// <summary>
        /// A new popup is created on each tap, and this page subscribes to its Cancelled event so
        /// the page can reset if the send is abandoned.
        /// </summary>
        private void SendTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
        {
            var popup = new PopupRecordMessages();
            popup.Cancelled += OnPopupCancelled;
            this.ShowPopup(popup);

        }

        private void OnPopupCancelled(object sender, EventArgs e)
        {
            // Cast del 'sender' a 'PopupRecordMessages'
            var popupRecordMessages = sender as PopupRecordMessages;

            // Dejar de suscribirse al evento
            if (popupRecordMessages != null)
            {
                // The handler is removed from the popup that raised the event, so that popup no
                // longer holds a reference back to this page.
                popupRecordMessages.Cancelled -= OnPopupCancelled;
            }
            // This is the same reset as the cancel tap, but without the toast.
            _isRecording = false;
            recordButton.Text = "\uF130";
            recordButton.TextColor = Colors.White;
            recordButton.BackgroundColor = Color.FromArgb(App._color_primario);
            progressBar.IsVisible = false;
            opcionesGrabacion.IsVisible = false;
            App._archivorecordMessage = null;
            labelAyuda.Text = "Simplemente oprime el botón, habla y ¡listo!"; 
        }
    }
}
