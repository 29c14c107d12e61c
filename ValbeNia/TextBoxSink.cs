using Serilog.Core;
using Serilog.Events;

namespace ValbeNia
{
    /// Serilog sink that writes log events to a MainForm.
    public class TextBoxSink : ILogEventSink
    {
        private readonly MainForm _form;

        public TextBoxSink(MainForm form)
        {
            _form = form;
        }

        /// <summary>
        /// Only the rendered message text reaches the form; the timestamp, level and exception are
        /// dropped.
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            _form.LogMessage(logEvent.RenderMessage());
        }
    }
}
