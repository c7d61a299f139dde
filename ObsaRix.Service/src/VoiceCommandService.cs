/*
 * Captures microphone audio at 16 kHz mono and feeds each buffer to a Vosk recognizer. When the
 * recognizer reports a finished utterance, the recognized text, with its spaces removed, is raised
 * through OnKeywordRecognized. The constructor loads the model, Start opens the capture device,
 * and Stop halts it.
 */
using NAudio.Wave;
using System;
using System.Text;
using Vosk;
namespace ObsaRix.Service
{
    public class VoiceCommandService
    {
        private VoskRecognizer _recognizer;      
        private Model _model;
        private WaveInEvent _waveIn;

        public event Action<string>? OnKeywordRecognized;

        public VoiceCommandService(string modelPath)
        {
            Vosk.Vosk.SetLogLevel(-1);
            _model = new Model(modelPath);
            // The 16000 sample rate must match the WaveFormat that Start gives the capture device.
            _recognizer = new VoskRecognizer(_model, 16000);
        }

        public void Start()
        {
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 1)
            };

            _waveIn.DataAvailable += (s, e) =>
            {
                // AcceptWaveform returns true only when an utterance has ended, so partial results
                // are never raised.
                if (_recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded))
                {
                    string json = _recognizer.Result();
                    string text = ParseVoskJson(json, "text");
                    if (!string.IsNullOrWhiteSpace(text))
                    {                       
                        OnKeywordRecognized?.Invoke(text);
                    }
                }
            };

            _waveIn.StartRecording();
        }

        public void Stop()
        {
            _waveIn?.StopRecording();
        }

        private string ParseVoskJson(string json, string key)
        {
            try
            {
                var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                var el = root.GetProperty(key);
                // Spaces are stripped, so "open door" becomes "opendoor". A missing key or a
                // non-string value throws and yields an empty string.
                return el.GetString()?.Replace(" ", "");
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
