/*
 * Runs a Bluetooth LE scan on this page and lists each discovered device in a bound ListView. The
 * constructor attaches the discovery and timeout handlers to the shared adapter and starts the
 * first scan, and the Scan button attaches them again and rescans. A scan can end by timeout, by
 * failing to start, by a tapped device or by the Back button, and each of these paths detaches
 * both handlers so that the next scan does not subscribe twice. Callers get results through three
 * delegate fields: each device as it appears, the whole list at timeout, and the device the user
 * tapped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BLE.Abstractions.Contracts;

namespace UWB.LE.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothListViewPage : ContentPage
    {
        /// <summary>
        /// Holds the wrappers shown in MyListView, and is cleared at the start of every scan.
        /// </summary>
        public ObservableCollection<BleDevice> Items { get; set; }
        public Action<IDevice> OnSelectedItem;
        
        public Action<IDevice> DeviceDiscovered;
        /// <summary>
        /// Receives a copy of Items when the scan timeout elapses. It is not raised when a scan
        /// ends because a device was tapped or Back was pressed.
        /// </summary>
        public Action<List<BleDevice> > DeviceScanFinished;
		
		public BluetoothListViewPage()
        {
            InitializeComponent();
            Items = new ObservableCollection<BleDevice>();

            IBluetoothLE ble = CrossBluetoothLE.Current;
            IAdapter adapter = ble.Adapter;
			adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;

            RefreshDevice();

            // The Scan button is hidden during a scan, so it is clicked only after the timeout
            // handler, or a scan that failed to start, has removed these handlers.
            btnScan.Clicked += (s, e) => {
                adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
                adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                RefreshDevice();
            };
            
            adapter.GetSystemConnectedOrPairedDevices();

        }

        ~BluetoothListViewPage()
		{
		    IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
		}


		void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
		{
            var device = e.Device;
            DeviceDiscovered?.Invoke(device);
			// Items is not checked for the device first, so every DeviceDiscovered event adds one
			// row.
			Items.Add(new BleDevice(device));
			MyListView.ItemsSource = Items;

        }

        void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            if (adapter == null)
                return;
			adapter.StopScanningForDevicesAsync();

			// ToList passes listeners a snapshot, so the Items.Clear of a later scan does not
			// empty the list they received.
			DeviceScanFinished?.Invoke(Items.ToList());

			adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            indBluetooth.IsVisible = false;
            indBluetooth.IsRunning = false;
            btnScan.IsVisible = true;
        }
		public async void RefreshDevice()
        {
            Items.Clear();
			IAdapter adapter = CrossBluetoothLE.Current.Adapter;
			try
            {
                indBluetooth.IsVisible = true;
                indBluetooth.IsRunning = true;
                btnScan.IsVisible = false;

                // The timeout is in milliseconds, so 15000 ends the scan after 15 seconds.
                // ScanTimeoutElapsed then runs Adapter_ScanTimeoutElapsed, which brings back the
                // Scan button.
                adapter.ScanTimeout = 15000;
                adapter.ScanMode = ScanMode.LowLatency;
                
                await adapter.StartScanningForDevicesAsync();
            }
            catch
            {
                // A scan that fails to start never raises the timeout event, so this block does
                // the same cleanup as Adapter_ScanTimeoutElapsed.
                adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
                adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                indBluetooth.IsVisible = false;
                indBluetooth.IsRunning = false;
                btnScan.IsVisible = true;
            }
        }

        
        void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;
            var item = (BleDevice)e.Item;
            OnSelectedItem?.Invoke(item.Device);
            ((ListView)sender).SelectedItem = null;

            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
			if (adapter == null)
				return;
			// The scan is stopped and both handlers are detached before the page is popped. After
			// that, Adapter_ScanTimeoutElapsed does not run for this page and DeviceScanFinished
			// is not raised.
			adapter.StopScanningForDevicesAsync();
			adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
			adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;


            Navigation.PopAsync();
        }

		protected override bool OnBackButtonPressed()
		{
            base.OnBackButtonPressed();
            
			IAdapter adapter = CrossBluetoothLE.Current.Adapter;
			if (adapter == null)
				return false;
			adapter.StopScanningForDevicesAsync();
			adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
			adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            // Returning false lets the default Back navigation go ahead once the scan is stopped.
            return false;
		}

	}
    /// <summary>
    /// Wraps an IDevice so the list can bind to Name and NativeDevice. Both return null when Device
    /// is null.
    /// </summary>
    public class BleDevice
    {
        public IDevice Device;
        public BleDevice(IDevice d) { Device = d; }

        public string Name => Device?.Name;
 
        public string NativeDevice => Device?.NativeDevice.ToString();
    }

}
