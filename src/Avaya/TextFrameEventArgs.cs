/*
 * Carries one text value as event data, set only through the constructor.
 */
using System;

namespace VelreRa.Avaya
{
    public class TextFrameEventArgs : EventArgs
    {
        public string Text { get; private set; }
        public TextFrameEventArgs(string text) 
        {
            Text = text; 
        }
    }
}
