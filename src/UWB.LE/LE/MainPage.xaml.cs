/*
 * Turns the sample stream from a Bluetooth LE sensor, or from a replayed text file, into heart and
 * breath rates, a signal-quality score and a scrolling heart waveform. Notification bytes go to
 * the packet parser. Each completed packet reaches OnCompletePacketReceived, which keeps a sliding
 * window of at most 32 packets and filters it into heart and breath waves. That method then
 * estimates rates and an autocorrelation score and posts label updates to the main thread. The
 * paint handler and the 100 ms display timer read the same wave arrays and scroll offset, so all
 * three take _uwbUpdateLocker. A timed measurement run saves the collected raw samples and
 * per-packet quality scores, then aborts early when too few high-quality packets arrive in its
 * first 20 seconds.
 */
using Newtonsoft.Json;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.SimpleAudioPlayer;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using UWB.LE.Packet;
using UWB.LE.Util;
using UWB.Signal;
using UWB.Util;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace UWB.LE
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Sliding window of the newest packets. OnCompletePacketReceived appends to it and drops
        /// the oldest beyond _uwbMaxPackages. A new connection or a file load clears it.
        /// </summary>
        List<UWBPacket> _uwbPackets = new List<UWBPacket>();
        /// <summary>
        /// With 64 samples per packet, a full window of 32 packets holds 2048 samples, about 32
        /// seconds.
        /// </summary>
        static int _uwbMaxPackages = 32;
        /// <summary>
        /// Seconds of heart wave drawn across the canvas width; painting reads (10 + 1) * 64
        /// samples so there is one extra second to scroll in.
        /// </summary>
        static int _uwbViewScope = 10;
        /// <summary>
        /// Used both as samples per second and as samples per packet: file replay groups 64 lines
        /// into a packet and feeds one packet per 1000 ms, and each packet adds exactly this many
        /// samples to the history lists.
        /// </summary>
        static int _uwbSampleRate = 64;

        public IDevice UWBDevice;
        public IService UWBService;
        public ICharacteristic UWBWrite, UWBNotify;

        private UWBPacketParse _uwbPacketParse;
        /// <summary>
        /// Up to the last five accepted estimates; the labels show their truncated mean.
        /// </summary>
        private List<double> _uwbHeartRates = new List<double>();
        private List<double> _uwbBreathRates = new List<double>();
        /// <summary>
        /// Floor for the heart peak threshold, minimum raw standard deviation for a rate to be
        /// accepted, and floor for the display standard deviation when scaling the trace.
        /// </summary>
        private double _uwbHeartAmplitudeThreshold = 100.0;
        private double _uwbBreathAmplitudeThreshold = 250.0;

        /// <summary>
        /// Recomputed for every packet. A value of -4 means the raw signal was too weak, and the
        /// labels then show "----".
        /// </summary>
        private double _uwbHeartRate;
        private double _uwbBreathRate;

        /// <summary>
        /// Fraction of a second the trace has scrolled since the last packet. The timer raises it
        /// by 0.1 every 100 ms, capped at 0.9. Each new packet resets it to 0.
        /// </summary>
        private static double _uwbWaveDisplayOffset = 0.0;
        private static double _uwbWaveDisplayOffsetDelta = 0.1;

        /// <summary>
        /// Guards the wave arrays, history lists and scroll offset shared by the packet handler,
        /// the display timer, the measurement timer and the paint handler.
        /// </summary>
        private object _uwbUpdateLocker = new object();

        /// <summary>
        /// Raw window as doubles. The heart and breath waves are kept at this same length, so their
        /// indexes line up sample for sample.
        /// </summary>
        private double[] _uwbHeartWave0;
        private double[] _uwbHeartWave;
        private double[] _uwbBreathWave;
        private double[] _uwbHeartWaveCorrs;

        /// <summary>
        /// Coefficient arrays loaded from embedded JSON; the heart set is replaced from settings
        /// whenever the page appears.
        /// </summary>
        private double[] _uwbHeartFIRCoefs;
        private double[] _uwbBreathFIRCoefs;

        /// <summary>
        /// Smoothed drawing gain and DC level; 0 means "not yet set", so the next paint takes its
        /// first values directly. Both are reset to 0 when a file is loaded or the Bluetooth button
        /// is pressed.
        /// </summary>
        private double _GainHeartWave;
        private double _DCHeartWave;

        /// <summary>
        /// bAppBackButton, once set by CloseThisApp, makes the display and replay timers stop on
        /// their next tick.
        /// </summary>
        bool bAppFirstAppearing = true;
        bool bAppBackButton;
        bool bBleConnected;

        /// <summary>
        /// Replay state: the picked file, the parsed packets and the index of the next packet to
        /// feed.
        /// </summary>
        FileData _LoadFileData;
        private int _LoadFileDataIndex;
        List<UWBPacket> _LoadFilePackets;

        /// <summary>
        /// Output file names for a live session, stamped in SetBleConnection. The "-fir" name is
        /// checked for emptiness before appending, and a file load empties all three.
        /// </summary>
        string _FileNameHeartWaveRaw = "";
        string _FileNameHeartWaveRawFIR = "";
        string _FileNameHeartWaveRawDerFIR = "";

        double BeepSNLast = 0;

        /// <summary>
        /// Histories that grow for the whole session: _WaveRaw, _WaveFIR and _WaveDerFIR gain 64
        /// samples per packet, and _WaveCorrs gains one quality value per packet.
        /// </summary>
        List<double> _WaveRaw = new List<double>();
        List<double> _WaveFIR = new List<double>();
        List<double> _WaveDerFIR = new List<double>();
        List<double> _WaveCorrs = new List<double>();

        ISimpleAudioPlayer playCamUrgency, playCamComeIn, playCamLeave;
        int AutoCorrelationChangeLowCount = 0;
        /// <summary>
        /// Number of packets during the current measurement whose peak autocorrelation reached the
        /// BeepSN setting; the measurement timer checks it once at 20 seconds.
        /// </summary>
        int AutoCorrelationHighCount = 0;
        int AutoCorrelationLowCount = 0;
        bool bMeasure;

        public MainPage()
        {
            InitializeComponent();

            btnMeasure.Clicked += BtnMeasure_Clicked;
            btnCloudStorage.Clicked += BtnCloudStorage_Clicked;
            btnBluetooth.Clicked += BtnBluetooth_Clicked;
            btnLoad.Clicked += BtnLoad_Clicked;
            btnSetting.Clicked += BtnSetting_Clicked;
            this.Appearing += MainPage_Appearing;

            skcvHeartBeatWave.PaintSurface += SkcvHeartBeatWave_PaintSurface;

            // Period is (int)(0.1 * 1000) = 100 ms. Each tick advances the scroll offset and
            // repaints, and returning false after back is pressed stops the timer.
            Device.StartTimer(new TimeSpan(0, 0, 0, 0, (int)(_uwbWaveDisplayOffsetDelta*1000)), () =>
            {
                if (bAppBackButton) return false;
                lock (_uwbUpdateLocker)
                {
                    _uwbWaveDisplayOffset += _uwbWaveDisplayOffsetDelta;
                    // Caps the offset at 1.0 - 0.1 = 0.9, so without a new packet the trace stops
                    // short of scrolling a full second.
                    _uwbWaveDisplayOffset = Math.Min(_uwbWaveDisplayOffset, 1.0 - _uwbWaveDisplayOffsetDelta);
                    skcvHeartBeatWave.InvalidateSurface();
                }
                return true;
            });

            Assembly assembly = typeof(MainPage).GetTypeInfo().Assembly;
            using (var stream = new StreamReader(assembly.GetManifestResourceStream("UWB.LE.Resource.FIR_0.2_7_coeff.json")))
            {
                var jsonString = stream.ReadToEnd();
                _uwbHeartFIRCoefs = JsonConvert.DeserializeObject<List<double>>(jsonString).ToArray();
            }
            using (var stream = new StreamReader(assembly.GetManifestResourceStream("UWB.LE.Resource.FIR_LP_resp_coeff.json")))
            {
                var jsonString = stream.ReadToEnd();
                _uwbBreathFIRCoefs = JsonConvert.DeserializeObject<List<double>>(jsonString).ToArray();
            }
            // Replaces the heart coefficients read just above with the set chosen by the FIRIndex
            // setting.
            _uwbHeartFIRCoefs = GetSelectFIR();
            entPatientID.Text = AppData.Setting.PatientID;
            stackSN.IsVisible = AppData.Setting.EnableAutoCorrelation;

            playCamUrgency = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            playCamComeIn = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            playCamLeave = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            playCamUrgency.Load(assembly.GetManifestResourceStream("UWB.LE.Sound.CamUrgency.mp3"));
            playCamComeIn.Load(assembly.GetManifestResourceStream("UWB.LE.Sound.CamComeIn.mp3"));
            playCamLeave.Load(assembly.GetManifestResourceStream("UWB.LE.Sound.CamLeave.mp3"));
        }

        /// <summary>
        /// Picks one of three embedded coefficient files by AppData.Setting.FIRIndex. An index
        /// outside 0 to 2 throws IndexOutOfRangeException. It is also called on every Appearing, so
        /// a filter changed on the settings page takes effect on return.
        /// </summary>
        private double[] GetSelectFIR()
        {
            string[] JsonFiles = { "UWB.LE.Resource.FIR_0.2_7_coeff.json", "UWB.LE.Resource.FIR_0.8_3.5_coeff.json", "UWB.LE.Resource.FIR_0.2_10.0_coeff.json" };
            using (var stream = new StreamReader(typeof(MainPage).GetTypeInfo().Assembly.GetManifestResourceStream(JsonFiles[AppData.Setting.FIRIndex])))
            {
                var jsonString = stream.ReadToEnd();
                return JsonConvert.DeserializeObject<List<double>>(jsonString).ToArray();
            }
        }

        /// <summary>
        /// Toggles a timed measurement. A run needs a live connection and a non-empty patient ID.
        /// The counters reset on every click, whether it starts or stops a run. A click during a
        /// run only clears bMeasure, and the timer ends on its next tick because it returns
        /// bMeasure.
        /// </summary>
        private async void BtnMeasure_Clicked(object sender, EventArgs e)
        {
            if(!bBleConnected)
            {
                await DisplayAlert("藍芽連線", "請連線藍芽至 UWB 裝置", "確定");
                return;
            }
            if (string.IsNullOrEmpty(entPatientID.Text.Trim()))
            {
                await DisplayAlert("病例編號", "請輸入病例編號，再重新記錄", "確定");
                return;
            }
            BeepSNLast = 0.0;
            AutoCorrelationChangeLowCount = 0;
            AutoCorrelationHighCount = 0;
            AutoCorrelationLowCount = 0;
            if (bMeasure)
            {
                bMeasure = false;
                await DisplayAlert("UWB.LE", "終止紀錄", "確定");
                btnMeasure.Text = "開始記錄";
                return;
            }
            bMeasure = true;
            bool bChecked20 = false;
            int MeasureTime = AppData.Setting.MeasureTime;

            AppData.Setting.PatientID = entPatientID.Text;
            AppData.Save();
            
            var dtStartMeasure = DateTime.Now;
            // Ticks every 200 ms to update the countdown, run the 20-second quality check and
            // finish the run.
            Device.StartTimer(new TimeSpan(0, 0, 0, 0, 200), () =>
            {
                double seconds = (DateTime.Now - dtStartMeasure).TotalSeconds;
                // One-time check after 20 s. At about one packet per second roughly 20 scores have
                // arrived, and fewer than 3 at or above BeepSN abort the run without saving.
                if(seconds>20 && !bChecked20)
                {
                    bChecked20 = true;
                    if(AutoCorrelationHighCount < 3)
                    {
                        btnMeasure.Text = "開始記錄";
                        bMeasure = false;
                        DisplayAlert("低訊號品質", "紀錄已經終止：\n1. 請重新穿戴好感測器。\n2. 請重新紀錄訊號。", "確定");
                        return false;
                    }
                }
                // At the end of the run, saves the last MeasureTime * 64 raw samples and the last
                // MeasureTime quality scores. For example, 60 s gives 3840 samples and 60 values,
                // in a file named like "ID-<patient>-<timestamp>.txt". The lock keeps the packet
                // handler from appending while they are copied.
                if (seconds > MeasureTime)
                {
                    btnMeasure.Text = "開始記錄";
                    bMeasure = false;
                    var filename = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
                    filename = "ID-" + entPatientID.Text + "-" + filename + ".txt";
                    lock (_uwbUpdateLocker)
                    {
                        UWBStorage.AppendTextFile("input", filename, _WaveRaw.TakeLast(_uwbSampleRate * MeasureTime).ToArray());
                        UWBStorage.AppendTextFile("auto-correlation", filename, _WaveCorrs.TakeLast(MeasureTime).ToArray());
                    }

                    var util = DependencyService.Get<IUtil>();
                    // One-shot timer: the media scan of the "input" folder runs once, a second
                    // later.
                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 1000), () =>
                    {
                        util.ScanMediaFiles("input");
                        return false;
                    });
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("紀錄結束", "紀錄已經順利完成。", "確定");
                        CloseThisApp();
                        util.CloseApp();
                    });
                    return false;
                }
                // Remaining seconds rounded to nearest: MeasureTime 60 and 12.3 s elapsed give
                // (int)(48.2) = 48.
                int time = Math.Max(0, (int)(0.5 + MeasureTime - seconds));
                btnMeasure.Text = "紀錄中 (" + time.ToString() + ")";
                return bMeasure;
            });
        }

        private void BtnCloudStorage_Clicked(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("https://console.cloud.google.com/storage/browser/sample-bucket"));
        }

        /// <summary>
        /// Runs on start and on return from the device list or settings pages. It reloads the heart
        /// filter and reconnects when a device is not connected.
        /// </summary>
        private async void MainPage_Appearing(object sender, EventArgs e)
        {
            _uwbHeartFIRCoefs = GetSelectFIR();

            lblHeartRate.HorizontalTextAlignment = TextAlignment.Center;
            var txt = lblHeartRate.Text;
            lblHeartRate.Text = "---";
            lblHeartRate.Text = txt;
            // Already connected, so there is nothing more to do.
            if (UWBDevice != null && UWBDevice.State == DeviceState.Connected) return;
            btnBluetooth.TextColor = Color.Red;

            // No device has been chosen, so it tries the device stored from the last session
            // instead.
            if (UWBDevice == null)
            {
                bAppFirstAppearing = false;
                TryBleLastConnection();
                return;
            }
            // A device was picked on the list page but is not yet connected; connect with a
            // 10-second timeout.
            indBluetooth.IsVisible = true;
            indBluetooth.IsRunning = true;
            btnBluetooth.IsVisible = false;
            IAdapter adapter = CrossBluetoothLE.Current?.Adapter;
            if (adapter == null)
            {
                await DisplayAlert("Bluetooth", "Bluetooth communication NOT enable", "Cancel");
                return;
            }

            bool bConnected = false;
            bBleConnected = false;
            try
            {
                ConnectParameters para = new ConnectParameters(false);
                CancellationTokenSource cts = new CancellationTokenSource(10000);
                await adapter.StopScanningForDevicesAsync();
                await adapter.ConnectToDeviceAsync(UWBDevice, para, cts.Token);
                UWBSetting.RecentBtAddressUWB = UWBDevice.NativeDevice.ToString();
                bConnected = true;
            }
            catch
            {
                // A failed or timed-out connect disconnects and forgets the device, so the button
                // stays red.
                await adapter.DisconnectDeviceAsync(UWBDevice);
                UWBDevice = null;
            }

            if (bConnected)
            {
                // Connected only counts once the service and characteristics have been set up.
                bConnected = await SetBleConnection(UWBDevice);
            }

            indBluetooth.IsVisible = false;
            indBluetooth.IsRunning = false;
            btnBluetooth.IsVisible = true;
            btnBluetooth.TextColor = bConnected ? Color.Green : Color.Red;
            bBleConnected = bConnected;
        }

        /// <summary>
        /// Starts a fresh live session. It clears every window, history and rate list, and
        /// detaching the replay file stops any running replay timer. It then stamps new output file
        /// names, creates a new parser and subscribes to the notify characteristic. It works on
        /// UWBDevice and returns false when the service is not found.
        /// </summary>
        async Task<bool> SetBleConnection(IDevice device)
        {
            _LoadFileData = null;
            _uwbPackets.Clear();
            _uwbHeartWave = null;
            _uwbBreathWave = null;
            _uwbHeartRates.Clear();
            _uwbBreathRates.Clear();
            _WaveRaw.Clear();
            _WaveFIR.Clear();
            _WaveDerFIR.Clear();
            _WaveCorrs.Clear();
            UWBSignal.SpatialFrequencyPVClear();

            lblHeartRate.Text = "0";
            lblBreathRate.Text = "0";
            var filename = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
            _FileNameHeartWaveRaw = filename + ".txt";
            _FileNameHeartWaveRawFIR = filename + "-fir.txt";
            _FileNameHeartWaveRawDerFIR = filename + "-der.txt";

            UWBSetting.RecentBtAddressUWB = UWBDevice.NativeDevice.ToString();
            UWBSetting.RecentBtAddressUWBGuid = UWBDevice.Id;

            // The parser is created and hooked up before updates start, so the first notification
            // already has a handler for its completed packets.
            _uwbPacketParse = new UWBPacketParse1();
            _uwbPacketParse.OnCompletePacketReceived += OnCompletePacketReceived;
            UWBService = await UWBDevice.GetServiceAsync(Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E"));
            if (UWBService == null) return false;
            // Detaches the handler from the previous notify characteristic so a reconnect does not
            // process packets twice.
            if (UWBNotify != null) UWBNotify.ValueUpdated -= UWBNotify_ValueUpdated;

            UWBWrite = await UWBService.GetCharacteristicAsync(Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E"));
            UWBNotify = await UWBService.GetCharacteristicAsync(Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"));
            UWBNotify.ValueUpdated += UWBNotify_ValueUpdated;
            await UWBNotify.StartUpdatesAsync();
            return true;
        }

        /// <summary>
        /// Reconnects to the device saved from the last session, using its stored Guid when a
        /// stored address exists. It then connects, sets up the service, and shows the outcome on
        /// the button colour. Any exception leaves bBleConnected false.
        /// </summary>
        async void TryBleLastConnection()
        {
            var adapter = CrossBluetoothLE.Current?.Adapter;
            if (adapter == null)
            {
                return;
            }

            indBluetooth.IsVisible = true;
            indBluetooth.IsRunning = true;
            btnBluetooth.IsVisible = false;
            btnBluetooth.TextColor = Color.Red;

            ConnectParameters connectParameters = new ConnectParameters(false);
            CancellationTokenSource cts = new CancellationTokenSource(10000);
            IDevice device = null;
            if(!string.IsNullOrEmpty(UWBSetting.RecentBtAddressUWB))
            {
                try
                {
                    device = await adapter.ConnectToKnownDeviceAsync(UWBSetting.RecentBtAddressUWBGuid, connectParameters, cts.Token);
                }
                catch
                {
                }
            }
            bBleConnected = false;
            if (device != null)
            {
                UWBDevice = device;
                try
                {
                    // A fresh 10-second token, so the second connect step does not inherit time
                    // already used by the first.
                    cts = new CancellationTokenSource(10000);
                    await adapter?.ConnectToDeviceAsync(UWBDevice, connectParameters, cts.Token);
                    bBleConnected = await SetBleConnection(UWBDevice);
                }
                catch
                {
                }
            }

            indBluetooth.IsVisible = false;
            indBluetooth.IsRunning = false;
            btnBluetooth.IsVisible = true;
            btnBluetooth.TextColor = bBleConnected ? Color.Green : Color.Red;
        }

        /// <summary>
        /// When subscribed to scan results, it connects to the device whose native string matches
        /// the stored address. It then sets up the service and unsubscribes both scan handlers so
        /// later discoveries are ignored. The button colour reflects only whether the connect call
        /// finished.
        /// </summary>
        private async void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            var device = e.Device;
            if (UWBSetting.RecentBtAddressUWB == device.NativeDevice.ToString())
            {
                UWBDevice = device;

                var adapter = CrossBluetoothLE.Current?.Adapter;
                bBleConnected = false;
                try
                {
                    await adapter?.StopScanningForDevicesAsync();
                    await adapter?.ConnectToDeviceAsync(UWBDevice);
                    bBleConnected = true;
                }
                catch
                {
                }
                await SetBleConnection(UWBDevice);

                adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
                adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;

                indBluetooth.IsVisible = false;
                indBluetooth.IsRunning = false;
                btnBluetooth.IsVisible = true;
                btnBluetooth.TextColor = bBleConnected ? Color.Green : Color.Red;
            }
        }

        /// <summary>
        /// Ends a scan that found nothing: stops scanning, unsubscribes both handlers and restores
        /// the button.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            var adapter = CrossBluetoothLE.Current.Adapter;
            if (adapter == null)
            {
                return;
            }

            await adapter.StopScanningForDevicesAsync();
            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;

            indBluetooth.IsVisible = false;
            indBluetooth.IsRunning = false;
            btnBluetooth.IsVisible = true;
        }

        /// <summary>
        /// Drops any current connection and opens the device list. The chosen device comes back
        /// through OnBleSelected, and the connection itself is made in MainPage_Appearing when this
        /// page shows again. Resetting the gain and DC level makes the next trace rescale from
        /// scratch.
        /// </summary>
        private async void BtnBluetooth_Clicked(object sender, EventArgs e)
        {
            _GainHeartWave = 0;
            _DCHeartWave = 0;

            var adapter = CrossBluetoothLE.Current?.Adapter;
            if (adapter == null)
            {
                await DisplayAlert("Bluetooth", "Bluetooth communication NOT enable", "Cancel");
                return;
            }
            if(UWBDevice != null)
            {
                await adapter.DisconnectDeviceAsync(UWBDevice);
                UWBDevice = null;
                bBleConnected = false;
            }
            var page = new Pages.BluetoothListViewPage();
            page.OnSelectedItem = OnBleSelected;
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// Replays a text file of one sample per line as if it came from the device. It disconnects
        /// any live device, clears all session state, groups the lines into 64-sample packets and
        /// feeds one packet per second to OnCompletePacketReceived.
        /// </summary>
        private async void BtnLoad_Clicked(object sender, EventArgs e)
        {
            BeepSNLast = 0.0;

            _LoadFileData = null;
            _LoadFileData = await CrossFilePicker.Current.PickFile();
            if (_LoadFileData == null) return;
            if(UWBDevice != null && UWBDevice.State == DeviceState.Connected)
            {
                var adapter = CrossBluetoothLE.Current?.Adapter;
                await adapter?.DisconnectDeviceAsync(UWBDevice);
            }
            UWBDevice = null;
            _FileNameHeartWaveRaw = "";
            _FileNameHeartWaveRawFIR = "";
            _FileNameHeartWaveRawDerFIR = "";

            _uwbPackets.Clear();
            _uwbHeartWave = null;
            _uwbBreathWave = null;
            _uwbHeartRates.Clear();
            _uwbBreathRates.Clear();
            _WaveRaw.Clear();
            _WaveFIR.Clear();
            _WaveDerFIR.Clear();
            _WaveCorrs.Clear();
            UWBSignal.SpatialFrequencyPVClear();

            _GainHeartWave = 0.0;
            _DCHeartWave = 0.0;
            lblHeartRate.Text = "0";
            lblBreathRate.Text = "0";

            var lines = Encoding.Default.GetString(_LoadFileData.DataArray).Split('\n');
            // Integer division drops a trailing partial packet: 200 lines give 3 packets, and the
            // last 8 lines are ignored.
            int totalLines = lines.Count() / _uwbSampleRate;
            _LoadFilePackets = new List<UWBPacket>();
            try
            {
                // static 64 lines/packet
                for (int x = 0; x < totalLines; x++)
                {
                    var packet = new UWBPacket();
                    packet.Data = new short[_uwbSampleRate];
                    for (int y = 0; y < _uwbSampleRate; y++)
                    {
                        try
                        {
                            packet.Data[y] = Convert.ToInt16(lines[x * _uwbSampleRate + y].Trim());
                        }
                        catch
                        {
                            // Values from 32768 to 65535 do not fit Int16, so they are parsed
                            // unsigned and cast, wrapping to negative (65535 becomes -1). A
                            // non-numeric line throws here and reaches the outer catch.
                            packet.Data[y] = (short)Convert.ToUInt16(lines[x * _uwbSampleRate + y].Trim());
                        }
                    }
                    _LoadFilePackets.Add(packet);
                }
            }
            catch
            {
                await DisplayAlert("UWB.LE", "Load File Data Format Error.", "Ok");
                return;
            }
            _LoadFileDataIndex = 0;
            // Stops after the last packet, after back is pressed, or once _LoadFileData is
            // cleared, for example by a new live connection.
            Device.StartTimer(new TimeSpan(0, 0, 0, 0, 1000), () =>
            {
                if (bAppBackButton) return false;
                if (_LoadFileData == null) return false;
                if (_LoadFileDataIndex >= _LoadFilePackets.Count()) return false;
                OnCompletePacketReceived(_LoadFilePackets[_LoadFileDataIndex]);
                _LoadFileDataIndex = _LoadFileDataIndex + 1;
                return true;
            });
        }

        /// <summary>
        /// On return from settings only the quality-score row visibility is refreshed here; the
        /// filter choice is reloaded in MainPage_Appearing.
        /// </summary>
        private async void BtnSetting_Clicked(object sender, EventArgs e)
        {
            var page = new Pages.SettingPage();
            page.Disappearing += (s,ev)=>{
                stackSN.IsVisible = AppData.Setting.EnableAutoCorrelation;
            };
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// Called by the device list page. It only records the device; connecting happens when this
        /// page reappears.
        /// </summary>
        public void OnBleSelected(IDevice d)
        {
            UWBDevice = d;
            btnBluetooth.TextColor = Color.Red;
        }

        /// <summary>
        /// Passes each notification payload to the parser, which raises OnCompletePacketReceived
        /// once a full packet has been assembled.
        /// </summary>
        private void UWBNotify_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            var arr = e.Characteristic.Value;
            _uwbPacketParse?.AppendPacket(arr);
        }

        /// <summary>
        /// Per-packet pipeline, shared by live data and file replay. It updates the window,
        /// filters, quality score and rate estimates under the lock, then posts label and colour
        /// updates to the main thread and requests a repaint.
        /// </summary>
        private void OnCompletePacketReceived(UWBPacket packet)
        {
            packet.AppendTextFile(_FileNameHeartWaveRaw);
            _uwbPackets.Add(packet);
            if (_uwbPackets.Count > _uwbMaxPackages)
                _uwbPackets.RemoveAt(0);

            // Concatenated window as doubles, rebuilt from all held packets each time.
            _uwbHeartWave0 = UWBPacketParse.WaveFromPackagesAsDouble(_uwbPackets);
            lock (_uwbUpdateLocker)
            {
                _WaveRaw.AddRange(_uwbHeartWave0.TakeLast(_uwbSampleRate));

                // The full window is filtered when there is no earlier output or the window is
                // still shorter than the breath filter. Otherwise only the newest samples are
                // filtered, appended to the previous output and trimmed from the front to the raw
                // length. For example, 2048 + 64 = 2112, skip 64, leaves 2048 aligned samples.
                if (_uwbHeartWave == null || _uwbHeartWave0.Length < _uwbBreathFIRCoefs.Length) _uwbHeartWave = UWBSignal.FIR(_uwbHeartFIRCoefs, _uwbHeartWave0);
                else
                {
                    var sWave = _uwbHeartWave.ToList();
                    var wave1 = UWBSignal.FIR(_uwbHeartFIRCoefs, _uwbHeartWave0, _uwbSampleRate);
                    sWave.AddRange(wave1);
                    _uwbHeartWave = sWave.Skip(sWave.Count - _uwbHeartWave0.Length).ToArray();
                }
                if (_uwbBreathWave == null || _uwbHeartWave0.Length < _uwbBreathFIRCoefs.Length) _uwbBreathWave = UWBSignal.FIR(_uwbBreathFIRCoefs, _uwbHeartWave0);
                else
                {
                    var sBreathWave = _uwbBreathWave.ToList();
                    var breath1 = UWBSignal.FIR(_uwbBreathFIRCoefs, _uwbHeartWave0, _uwbSampleRate);
                    sBreathWave.AddRange(breath1);
                    _uwbBreathWave = sBreathWave.Skip(sBreathWave.Count - _uwbHeartWave0.Length).ToArray();
                }

                {
                    // AutoCorrelation : Use fixed parameters
                    int lastHeartTake = (int)(AppData.Setting.AutoCorrelationTime * _uwbSampleRate);
                    // Quality score for this packet: the peak of the autocorrelation series over
                    // the last AutoCorrelationTime seconds. For example, 4 s takes 256 samples,
                    // giving 128 lags of which 115 are kept. If the setting exceeds the window,
                    // the whole wave is used.
                    _uwbHeartWaveCorrs = AutoCorrelationSeries(_uwbHeartWave.TakeLast(lastHeartTake).ToArray());
                    _WaveCorrs.Add(_uwbHeartWaveCorrs.Max());
                }

                // Newest second of the heart wave goes to the history and, during a live session,
                // to the "-fir" file.
                var wave = _uwbHeartWave.TakeLast(_uwbSampleRate).ToArray();
                _WaveFIR.AddRange(wave);
                if (_FileNameHeartWaveRawFIR != "") UWBStorage.AppendTextFile(_FileNameHeartWaveRawFIR, wave);

                double[] deriv = null;
                List<double> source = new List<double>();
                source.Add(0);
                // First difference of the raw window, with a leading 0 so it keeps the window's
                // length. Raw values [5, 8, 6] give [0, 3, -2].
                for (int i = 0; i < _uwbHeartWave0.Count() - 1; i++) source.Add(_uwbHeartWave0[i + 1] - _uwbHeartWave0[i]);
                if (_uwbHeartWave0.Length < _uwbBreathFIRCoefs.Length) deriv = UWBSignal.FIR(_uwbHeartFIRCoefs, source.ToArray());
                else deriv = UWBSignal.FIR(_uwbHeartFIRCoefs, source.ToArray(), _uwbSampleRate);
                deriv = deriv.TakeLast(_uwbSampleRate).ToArray();
                _WaveDerFIR.AddRange(deriv);

                // Rates are 0 until five packets (about five seconds) have arrived; breath needs
                // ten.
                _uwbHeartRate = 0;
                _uwbBreathRate = 0;
                if (_uwbPackets.Count >= 5)
                {
                    // Peak threshold is the larger of 100 and 0.55 times the standard deviation of
                    // the last 320 heart samples; a standard deviation of 400 gives 220.
                    var heartThreshold = Math.Max(_uwbHeartAmplitudeThreshold, MathNet.Numerics.Statistics.Statistics.StandardDeviation(_uwbHeartWave.TakeLast(_uwbSampleRate * 5)) * 0.55);
                    if (_uwbPackets.Count() >= 5) _uwbHeartRate = UWBSignal.SpatialFrequencyPV(_uwbHeartWave.Skip(_uwbHeartWave.Length - (_uwbSampleRate * 5)).ToArray(), _uwbSampleRate, heartThreshold, 0.5, 3.0);

                    if (_uwbPackets.Count() >= 10) _uwbBreathRate = UWBSignal.SpatialFrequencyPV(_uwbBreathWave, _uwbSampleRate);
                    // Estimates are kept only when the last 640 raw samples vary by more than the
                    // amplitude floor. Otherwise the heart rate becomes -4 and nothing is added. A
                    // breath rate is added only alongside a positive heart rate.
                    if (new Meta.Numerics.Statistics.Sample(_uwbHeartWave0.TakeLast(_uwbSampleRate * 10)).StandardDeviation > _uwbHeartAmplitudeThreshold)
                    {
                        if (_uwbHeartRate > 0) _uwbHeartRates.Add(_uwbHeartRate);
                        if (_uwbHeartRate > 0 && _uwbBreathRate > 0) _uwbBreathRates.Add(_uwbBreathRate);
                    }
                    else
                    {
                        _uwbHeartRate = -4;
                    }
                    // Keeps the five newest entries, so each label averages at most five seconds
                    // of accepted estimates.
                    if (_uwbHeartRates.Count > 5) _uwbHeartRates.RemoveAt(0);
                    if (_uwbBreathRates.Count > 5) _uwbBreathRates.RemoveAt(0);
                }
                // A new second of data has arrived, so scrolling restarts from zero.
                _uwbWaveDisplayOffset = 0.0;
            }
            // Controls may only be changed on the main thread, and notifications can arrive on
            // another thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_uwbHeartRate > 0)
                {
                    lblHeartRate.TextColor = Color.Red;
                    lblBreathRate.TextColor = Color.Red;
                    lblSN.TextColor = Color.Red;
                }
                else
                {
                    lblHeartRate.TextColor = Color.IndianRed;
                    lblBreathRate.TextColor = Color.IndianRed;
                    lblSN.TextColor = Color.IndianRed;
                }
                if (_uwbHeartRate >= 0)
                {
                    // Mean of the accepted rates, truncated toward zero: 71.8 shows as "71".
                    if (_uwbHeartRates.Count > 0)
                        lblHeartRate.Text = ((int)_uwbHeartRates.Average()).ToString();
                    else
                        lblHeartRate.Text = "0";

                    if (_uwbBreathRates.Count > 0)
                        lblBreathRate.Text = ((int)_uwbBreathRates.Average()).ToString();
                    else
                        lblBreathRate.Text = "0";
                }
                else if (_uwbHeartRate == -4)
                {
                    lblHeartRate.Text = "----";
                    lblBreathRate.Text = "----";
                }
                if (_uwbHeartWaveCorrs == null)
                {
                    lblSN.Text = "----";
                }
                else
                {
                    var xs = _uwbHeartWaveCorrs;
                    lblSN.Text = xs == null ? "----" : string.Format("{0:0.00}", xs.Max());
                    // Green when the peak correlation reaches BeepSN, red otherwise.
                    if(xs != null && xs.Max() >= AppData.Setting.BeepSN)
                    {
                        lblSN.TextColor = Color.LimeGreen;
                    }
                    else
                    {
                        lblSN.TextColor = Color.Red;
                    }
                    // Only counts while a measurement runs; the measurement timer reads this count
                    // at 20 seconds.
                    if(bMeasure && xs != null && xs.Max() >= AppData.Setting.BeepSN)
                    {
                        AutoCorrelationHighCount = AutoCorrelationHighCount + 1;
                    }
                }

                skcvHeartBeatWave.InvalidateSurface();
            });
        }

        SKPaint redFillPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.Red, StrokeWidth = 3, IsAntialias = true };
        SKPaint redStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Red, StrokeWidth = 5, IsAntialias = true };
        SKPaint blueStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Blue, StrokeWidth = 5, IsAntialias = true };
        SKPaint greenStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Green, StrokeWidth = 3, IsAntialias = true };

        /// <summary>
        /// Draws about the last ten seconds of the heart wave, centred and scaled by smoothed DC
        /// and gain, and slid left by the scroll offset between packets. The whole computation
        /// holds the lock so the arrays and offset cannot change mid-frame.
        /// </summary>
        private void SkcvHeartBeatWave_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            if (_uwbPackets == null) return;
            if (_uwbPackets.Count == 0) return;
            if (_uwbHeartWave == null || _uwbHeartWave.Length == 0) return;

            var canvas = e.Surface.Canvas;
            var HeartPath = new SKPath();
            SKPath breathPath = new SKPath();
            SKPath derWavePath = new SKPath();

            bool isSkip = false;

            int w = e.Info.Width;
            int h = e.Info.Height;
            // ws is pixels per sample: width / (10 * 64). hs maps the full 16-bit range onto the
            // canvas height and is the starting gain.
            float ws = (float)w / _uwbViewScope / _uwbSampleRate;
            float hs = (float)h / 65536;
            double ave = 0;
            lock (_uwbUpdateLocker)
            {
                // With 704 samples or more, drawing starts 704 from the end. It then stops (1 -
                // offset) seconds short, so offset 0 draws 640 samples and offset 0.5 draws 672.
                // The left shift below brings the extra samples in from the right edge.
                int len = ((_uwbViewScope + 1) * _uwbSampleRate);
                isSkip = _uwbHeartWave.Length >= len;
                len = Math.Min(len, _uwbHeartWave.Length);
                int skip = _uwbHeartWave.Length - len;
                len = len - (int)((1.0 - _uwbWaveDisplayOffset) * _uwbSampleRate);

                // Level and spread come from up to three times the drawn length, which steadies
                // the scaling.
                int tlen = len * 3;
                int tskip = Math.Max(0, _uwbHeartWave.Length - tlen);
                var tsrc = _uwbHeartWave.Skip(tskip).ToList();
                if (tsrc.Count == 0) return;
                ave = tsrc.Average();
                if (_DCHeartWave == 0)
                {
                    _DCHeartWave = ave;
                }
                else
                {
                    // DC moves 2 % toward the current mean per frame, so the trace recentres
                    // slowly rather than jumping.
                    _DCHeartWave = _DCHeartWave * 0.98 + ave * 0.02;
                }

                var std = Meta.Numerics.Statistics.Univariate.StandardDeviation(tsrc);
                double stdt = 1.0;
                std = Math.Max(std, _uwbHeartAmplitudeThreshold);
                // Target gain makes plus or minus three standard deviations fill the height. The
                // floor of 100 keeps a nearly flat signal from being blown up. Gain moves 0.5 %
                // toward the target per frame.
                if (std > 0) stdt = h / std / 6.0;
                if (_GainHeartWave == 0)
                {
                    _GainHeartWave = hs;
                }
                else
                {
                    _GainHeartWave = _GainHeartWave * 0.995 + stdt * 0.005;
                }

                HeartPath.MoveTo(0, h / 2 - (float)(_uwbHeartWave[skip] - _DCHeartWave) * (float)_GainHeartWave);
                for (int i = 0; i < len; i++)
                    HeartPath.LineTo(ws * i, h / 2 - (float)(_uwbHeartWave[skip + i] - _DCHeartWave) * (float)_GainHeartWave);

                canvas.Clear(SKColors.AliceBlue);
                // The shift is applied only when the wave fills the view; a shorter wave is drawn
                // from the left edge without scrolling.
                float dx = (isSkip) ? -ws * _uwbSampleRate * (float)_uwbWaveDisplayOffset : 0;
                canvas.Save();

                canvas.Translate(dx, 0f);
                canvas.Scale(1f, 1f);
                canvas.DrawPath(HeartPath, redStrokePaint);
                canvas.Restore();
            }
        }

        /// <summary>
        /// Shuts down the page's activity, then returns false so the default back handling still
        /// runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            base.OnBackButtonPressed();
            CloseThisApp();
            return false;
        }

        /// <summary>
        /// Stops the timers via bAppBackButton and starts disconnecting without waiting. It then
        /// saves the patient ID and triggers media scans so the written files become visible.
        /// </summary>
        private void CloseThisApp()
        {
            bAppBackButton = true;
            var adapter = CrossBluetoothLE.Current?.Adapter;
            if (adapter != null && UWBDevice != null && UWBDevice.State == DeviceState.Connected)
            {
                adapter.DisconnectDeviceAsync(UWBDevice);
                UWBDevice = null;
            }
            AppData.Setting.PatientID = entPatientID.Text;
            AppData.Save();
            IUtil util = DependencyService.Get<IUtil>();
            util.ScanMediaFiles();
            util.ScanMediaFiles("input");
        }

        /// <summary>
        /// Pearson correlation of two equal-length series, from -1 to 1; [1, 2, 3] against [2, 4,
        /// 6] gives 1. Unequal lengths throw. A constant series makes the denominator 0 and the
        /// result NaN.
        /// </summary>
        public double ComputeCoeff(double[] values1, double[] values2)
        {
            if (values1.Length != values2.Length)
                throw new ArgumentException("values must be the same length");
            var avg1 = values1.Average();
            var avg2 = values2.Average();
            var sum1 = values1.Zip(values2, (x1, y1) => (x1 - avg1) * (y1 - avg2)).Sum();
            var sumSqr1 = values1.Sum(x => Math.Pow(x - avg1, 2.0));
            var sumSqr2 = values2.Sum(y => Math.Pow(y - avg2, 2.0));
            return sum1 / Math.Sqrt(sumSqr1 * sumSqr2);
        }
        /// <summary>
        /// Correlates the last half of the input with the same-length block starting at index i.
        /// Entry i therefore measures lag maxLag - i, running from maxLag down to 1. Null input or
        /// fewer than two values returns null.
        /// </summary>
        public double[] AutoCorrelationSeries(double[] values)
        {
            if (values == null) return null;
            int maxLag = values.Length / (2);
            if (maxLag <= 0) return null;
            double[] result = new double[maxLag];
            double[] lag0 = values.TakeLast(maxLag).ToArray();
            double[] lagN = new double[maxLag];

            for (int i = 0; i < maxLag; i++)
            {
                Array.Copy(values, i, lagN, 0, maxLag);
                result[i] = ComputeCoeff(lag0, lagN);
            }
            // Keeps the first 90 % of entries, dropping the shortest lags, where neighbouring
            // samples correlate strongly anyway. With maxLag 128, 115 entries remain, covering
            // lags 128 down to 14.
            result = result.Take(maxLag * 9 / 10).ToArray();
            return result;
        }
    }
}
