// Stand-in for the Symbol (Motorola) barcode scanner library: namespaces Symbol and Symbol.Barcode.
// There is no scanner here. The labels come from the text file named by the environment variable
// MSM_BARCODE_FILE, one label per line, in order. Actions.Read arms a read; the trigger
// (Actions.ToggleSoftTrigger) decodes the next line into the armed ReaderData and raises ReadNotify,
// posted to the thread that created the Reader when that thread has a message loop (a form's thread).
// Only the Interleaved 2 of 5 decoder exists: a label is decoded when it is enabled and the label's
// length lies within its MinimumLength..MaximumLength, otherwise the read fails (E_SCN_READTIMEOUT).
// Actions.Disable cancels an armed read (E_SCN_READCANCELLED). No file, or no lines left: nothing is read.
namespace Symbol
{
    public enum Results
    {
        SUCCESS = 0,
        E_SCN_READCANCELLED = 1,
        E_SCN_READTIMEOUT = 2
    }
}

namespace Symbol.Barcode
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    public enum ReaderDataTypes { Text }

    public enum ReaderDataLengths { MaximumLabel }

    public class ReaderData
    {
        public ReaderData(ReaderDataTypes type, ReaderDataLengths length)
        {
        }

        public Results Result { get; internal set; }
        public string Text { get; internal set; } = "";
    }

    public class Reader
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly Queue<ReaderData> done = new Queue<ReaderData>();
        private ReaderData armed;
        private bool enabled;
        private int line;

        public Reader()
        {
            Actions = new ReaderActions(this);
        }

        public event EventHandler ReadNotify;
        // The stand-in has no status changes to report.
        public event EventHandler StatusNotify { add { } remove { } }

        public ReaderActions Actions { get; }
        public ReaderDecoders Decoders { get; } = new ReaderDecoders();

        public ReaderData GetNextReaderData()
        {
            return done.Count > 0 ? done.Dequeue() : null;
        }

        private void Complete(Results result, string text)
        {
            armed.Result = result;
            armed.Text = text;
            done.Enqueue(armed);
            armed = null;
            if (context != null)
                context.Post(_ => ReadNotify?.Invoke(this, EventArgs.Empty), null);
            else
                ReadNotify?.Invoke(this, EventArgs.Empty);
        }

        public class ReaderActions
        {
            private readonly Reader r;

            internal ReaderActions(Reader r)
            {
                this.r = r;
            }

            public void Enable()
            {
                r.enabled = true;
            }

            public void Disable()
            {
                if (r.armed != null)
                    r.Complete(Results.E_SCN_READCANCELLED, "");
                r.enabled = false;
            }

            public void Read(ReaderData data)
            {
                r.armed = data;
            }

            public void ToggleSoftTrigger()
            {
                string file = Environment.GetEnvironmentVariable("MSM_BARCODE_FILE");
                if (!r.enabled || r.armed == null || string.IsNullOrEmpty(file) || !File.Exists(file))
                    return;
                string[] lines = File.ReadAllLines(file);
                if (r.line >= lines.Length)
                    return;
                string label = lines[r.line++];
                var d = r.Decoders.I2OF5;
                bool ok = d.Enabled && label.Length >= d.MinimumLength && label.Length <= d.MaximumLength;
                r.Complete(ok ? Results.SUCCESS : Results.E_SCN_READTIMEOUT, ok ? label : "");
            }
        }
    }

    public class ReaderDecoders
    {
        public LengthDecoder I2OF5 { get; } = new LengthDecoder();
    }

    public class LengthDecoder
    {
        public bool Enabled { get; set; }
        public int MinimumLength { get; set; }
        public int MaximumLength { get; set; }
    }
}
