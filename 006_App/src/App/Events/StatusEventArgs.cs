/*
 * Event data holding a status message and a success flag, read through getter methods.
 */
using System;

namespace App.Events
{
    public class StatusEventArgs : EventArgs
    {
        private readonly string message;
        private readonly bool isSuccess;

        public string GetMessage() => 
            this.message;

        public bool GetIsSuccess() => 
            this.isSuccess;
    }
}
