using System;

namespace Privobex.Agents;

/// <summary>
/// Data holds the text of one output event, passed on unchanged.
/// </summary>
public sealed class ProcessDataReceivedEventArgs : EventArgs
{
    public ProcessDataReceivedEventArgs(string data) => this.Data = data;

    public string Data { get; }
}
