// Stand-in for Plugin.BluetoothLE, the phone's radio: the adapter, its scan, and the connection to a FlowMeter in range
// through the meter's transparent-UART characteristics (TX notifies, RX takes writes).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus { Unknown, Unsupported, Unauthorized, PoweredOff, PoweredOn }

    public enum ConnectionStatus { Disconnected, Disconnecting, Connected, Connecting }

    public enum ConnectionPriority { Normal, High, Low }

    [Flags]
    public enum CharacteristicProperties { Notify = 1, Write = 2 }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
        public ConnectionPriority AndroidConnectionPriority { get; set; }
    }

    public interface IAdapter
    {
        string DeviceName { get; }
        AdapterStatus Status { get; }
        IObservable<AdapterStatus> WhenStatusChanged();
        bool CanControlAdapterState();
        void SetAdapterState(bool enable);
        IObservable<IScanResult> Scan();
    }

    public interface IAdvertisementData
    {
        string LocalName { get; }
        byte[] ManufacturerData { get; }
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        int Rssi { get; }
        IAdvertisementData AdvertisementData { get; }
    }

    public interface IDevice
    {
        string Name { get; }
        Guid Uuid { get; }
        object NativeDevice { get; }
        ConnectionStatus Status { get; }
        void Connect(ConnectionConfig config = null);
        void CancelConnection();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered();
    }

    public interface IGattService
    {
        IDevice Device { get; }
    }

    public interface IGattCharacteristic
    {
        IGattService Service { get; }
        Guid Uuid { get; }
        CharacteristicProperties Properties { get; }
        bool IsNotifying { get; }
        IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false);
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
        IObservable<CharacteristicGattResult> Write(byte[] value);
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IGattCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    public static class CharacteristicExtensions
    {
        public static bool CanWriteWithResponse(this IGattCharacteristic characteristic) => characteristic.Properties.HasFlag(CharacteristicProperties.Write);

        public static bool CanNotify(this IGattCharacteristic characteristic) => characteristic.Properties.HasFlag(CharacteristicProperties.Notify);
    }

    public static class CrossBleAdapter
    {
        public static IAdapter Current { get; private set; } = new Adapter();

        /// <summary>A new radio, powered on, as after the phone restarts; for tests.</summary>
        public static void Reset() => Current = new Adapter();

        /// <summary>The devices that the radio can reach: one FAC and one RT50 meter by default.</summary>
        public static List<FlowMeter> InRange { get; } = new List<FlowMeter> { new FlowMeter("FAC"), new FlowMeter("RT50") };

        private sealed class Adapter : IAdapter
        {
            private readonly BehaviorSubject<AdapterStatus> status = new BehaviorSubject<AdapterStatus>(AdapterStatus.PoweredOn);

            public string DeviceName => Environment.MachineName;

            public AdapterStatus Status => status.Value;

            public IObservable<AdapterStatus> WhenStatusChanged() => status.DistinctUntilChanged();

            public bool CanControlAdapterState() => true;

            // The radio takes a moment to switch, and reports the new state once it has.
            public void SetAdapterState(bool enable) => Task.Delay(50).ContinueWith(_ => status.OnNext(enable ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff));

            /// <summary>
            /// In this stub the scan reports every meter in range again every 300 ms while the
            /// radio is on, whereas the plugin reports a device as its advertisements are received.
            /// </summary>
            public IObservable<IScanResult> Scan() =>
                Observable.Interval(TimeSpan.FromMilliseconds(300))
                    .Where(_ => Status == AdapterStatus.PoweredOn)
                    .SelectMany(_ => { lock (InRange) return InRange.ToList(); })
                    .Select(meter => (IScanResult)new ScanResult(meter.Radio, meter.ManufacturerData));
        }

        private sealed class ScanResult : IScanResult, IAdvertisementData
        {
            public ScanResult(IDevice device, byte[] manufacturerData)
            {
                Device = device;
                LocalName = device.Name;
                ManufacturerData = manufacturerData;
            }

            public IDevice Device { get; }
            /// <summary>
            /// Every result here reports -60, whereas the plugin reports the signal strength
            /// measured for each advertisement.
            /// </summary>
            public int Rssi => -60;
            public IAdvertisementData AdvertisementData => this;
            public string LocalName { get; }
            public byte[] ManufacturerData { get; }
        }
    }

    /// <summary>The radio link to one meter: connection state and its two characteristics.</summary>
    internal sealed class MeterRadio : IDevice, IGattService
    {
        // The meter's transparent-UART characteristics.
        internal static readonly Guid TxUuid = new Guid("49535343-1e4d-4bd9-ba61-23c647249616");
        internal static readonly Guid RxUuid = new Guid("49535343-8841-43f4-a8d4-ecbe34729bb3");

        private readonly FlowMeter meter;
        private readonly BehaviorSubject<ConnectionStatus> status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);
        private readonly Characteristic tx;
        private readonly Characteristic rx;
        private readonly BlockingCollection<byte[]> air = new BlockingCollection<byte[]>();

        public MeterRadio(FlowMeter meter)
        {
            this.meter = meter;
            tx = new Characteristic(this, TxUuid, CharacteristicProperties.Notify);
            rx = new Characteristic(this, RxUuid, CharacteristicProperties.Write);
            new Thread(Deliver) { IsBackground = true, Name = "radio " + meter.MacAddress }.Start();
        }

        public string Name => meter.Name;
        public Guid Uuid { get; } = Guid.NewGuid();
        public object NativeDevice => meter.MacAddress;
        public ConnectionStatus Status => status.Value;
        public IDevice Device => this;

        /// <summary>
        /// The config argument is ignored in this stub, whereas the plugin uses it to set up the
        /// connection, for example auto-connect and the Android connection priority.
        /// </summary>
        public void Connect(ConnectionConfig config = null)
        {
            if (Status != ConnectionStatus.Disconnected) return;
            status.OnNext(ConnectionStatus.Connecting);
            Task.Delay(100).ContinueWith(_ =>
            {
                bool reachable;
                lock (CrossBleAdapter.InRange) reachable = CrossBleAdapter.InRange.Contains(meter);
                if (reachable && Status == ConnectionStatus.Connecting) status.OnNext(ConnectionStatus.Connected);
            });
        }

        public void CancelConnection()
        {
            tx.IsNotifying = false;
            status.OnNext(ConnectionStatus.Disconnected);
        }

        public IObservable<ConnectionStatus> WhenStatusChanged() => status.DistinctUntilChanged();

        public IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered() =>
            Observable.Defer(() => Status == ConnectionStatus.Connected ? new IGattCharacteristic[] { tx, rx }.ToObservable() : Observable.Never<IGattCharacteristic>());

        /// <summary>Bytes written to RX reach the meter; its replies go back over the air as TX notifications.</summary>
        private void Receive(byte[] data)
        {
            lock (air)
            {
                foreach (var reply in meter.Receive(data))
                {
                    if (!tx.IsNotifying) continue;
                    for (var i = 0; i < reply.Length; i += 20) air.Add(reply.Skip(i).Take(20).ToArray());
                }
            }
        }

        private void Deliver()
        {
            // Each notification waits for the next connection event, a few milliseconds apart.
            foreach (var chunk in air.GetConsumingEnumerable())
            {
                Thread.Sleep(5);
                tx.Notify(chunk);
            }
        }

        private sealed class Characteristic : IGattCharacteristic
        {
            private readonly MeterRadio radio;
            private readonly Subject<CharacteristicGattResult> notifications = new Subject<CharacteristicGattResult>();

            public Characteristic(MeterRadio radio, Guid uuid, CharacteristicProperties properties)
            {
                this.radio = radio;
                Uuid = uuid;
                Properties = properties;
            }

            public IGattService Service => radio;
            public Guid Uuid { get; }
            public CharacteristicProperties Properties { get; }
            public bool IsNotifying { get; set; }

            /// <summary>
            /// useIndicationsIfAvailable is ignored here and enabling only sets a local flag,
            /// whereas in the plugin the argument chooses indications over notifications where the
            /// characteristic offers them.
            /// </summary>
            public IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false) => Observable.Defer(() =>
            {
                if (radio.Status != ConnectionStatus.Connected) return Observable.Throw<CharacteristicGattResult>(new InvalidOperationException("The device is not connected."));
                IsNotifying = this.CanNotify();
                return Observable.Return(new CharacteristicGattResult(this, null));
            });

            public IObservable<CharacteristicGattResult> WhenNotificationReceived() => notifications;

            public IObservable<CharacteristicGattResult> Write(byte[] value) => Observable.Defer(() =>
            {
                if (radio.Status != ConnectionStatus.Connected) return Observable.Throw<CharacteristicGattResult>(new InvalidOperationException("The device is not connected."));
                radio.Receive(value);
                return Observable.Return(new CharacteristicGattResult(this, value));
            });

            internal void Notify(byte[] data) => notifications.OnNext(new CharacteristicGattResult(this, data));
        }
    }
}
