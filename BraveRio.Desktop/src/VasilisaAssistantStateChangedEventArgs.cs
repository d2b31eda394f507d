/*
 * Defines the assistant's five states and the event arguments that pair a state with a status
 * text, where a null status is stored as an empty string.
 */
using Braverio.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BraveRio.Desktop
{
    public enum VasilisaAssistantState { Idle, Listening, Thinking, Speaking, Error }

    public sealed class VasilisaAssistantStateChangedEventArgs : EventArgs
    {
        public VasilisaAssistantStateChangedEventArgs(VasilisaAssistantState state, string status)
        {
            State = state;
            Status = status ?? "";
        }

        public VasilisaAssistantState State { get; }
        public string Status { get; }
    }
}
