/*
 * Declares a disposable RFID reader tied to a host activity object, whose scan yields a string
 * asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    public interface IRFIDReader : IDisposable
    {
        object MainActivity { get; set; }

        Task<string> ScanCode();
    }
}
