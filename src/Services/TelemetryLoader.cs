/*
 * Wraps one iRacing SDK instance, created once through the lazy Instance and shared by all
 * subscribers. The constructor hooks the SDK's connection, data, session-info and exception events
 * and re-raises the first four as its own events. Telemetry and session-info subscribers receive
 * the SDK object and read values directly from it. Start and Stop check IsStarted first, so
 * repeated calls have no effect, and SDK exceptions are only logged.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using PaceMateApp.Models;
using IRSDKSharper;

namespace PaceMateApp.Services
{
    public class TelemetryLoader
    {
        private readonly IRacingSdk _sdk;
        private static readonly Lazy<TelemetryLoader> _lazy = new(() => new TelemetryLoader());
        public static TelemetryLoader Instance => _lazy.Value;

        public event Action<IRacingSdk>? OnTelemetryDataReady;
        public event Action<IRacingSdk>? OnSessionInfoReady;
        public event Action? OnConnected;
        public event Action? OnDisconnected;

        private TelemetryLoader()
        {
            _sdk = new IRacingSdk(false, true, false, null);
            _sdk.OnException += Sdk_OnException;
            _sdk.OnConnected += Sdk_OnConnected;
            _sdk.OnDisconnected += Sdk_OnDisconnected;
            _sdk.OnTelemetryData += Sdk_OnTelemetryData;
            _sdk.OnSessionInfo += Sdk_OnSessionInfo;
        }

        public void Start()
        {
            if (!_sdk.IsStarted)
            {
                _sdk.Start();
                Log.Info("[TelemetryLoader] iRacing SDK Wrapper gestartet.");
            }
        }

        public void Stop()
        {
            if (_sdk.IsStarted)
            {
                _sdk.Stop();
                Log.Info("[TelemetryLoader] iRacing SDK Wrapper gestoppt.");
            }
        }

        private void Sdk_OnConnected()
        {
            Log.Info("[TelemetryLoader] Verbunden mit iRacing!");
            OnConnected?.Invoke();
        }

        private void Sdk_OnDisconnected()
        {
            Log.Info("[TelemetryLoader] Verbindung zu iRacing verloren.");
            OnDisconnected?.Invoke();
        }

        private void Sdk_OnTelemetryData()
        {
            OnTelemetryDataReady?.Invoke(_sdk);
        }

        private void Sdk_OnSessionInfo()
        {
            OnSessionInfoReady?.Invoke(_sdk);
        }

        private void Sdk_OnException(Exception ex)
        {
            Log.Error("[TelemetryLoader] SDK-Ausnahme", ex);
        }

        /// <summary>
        /// Reads the SDK's state on each access rather than tracking the connect and disconnect
        /// events.
        /// </summary>
        public bool IsConnected => _sdk.IsConnected;
    }
}
