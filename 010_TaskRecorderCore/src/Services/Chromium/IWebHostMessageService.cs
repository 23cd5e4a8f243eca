/*
 * Declares the contract for sending a message to a hosted browser and awaiting its reply, returned
 * as a JsonObject or a string, with reset and instance-identifier members alongside.
 */
using System.Threading.Tasks;
using TaskRecorder.Shared.Models.JsonServices;

namespace TaskRecorder.Core.Services.Chromium
{
    public interface IWebHostMessageService
    {
        void ManualReset();
        //向WSHost内的Chrome发送message、并等待按照格置ResMessageCallback的EventName=CallbackUniqueId返回的JsonObject
        public Task<JsonObject> SendMessageAndWaitAsync(object message, System.Threading.CancellationToken cancellationToken = default);
        public Task<string> SendMessageAndWaitSourceAsync(object message, System.Threading.CancellationToken cancellationToken = default);
        string GetInstanceId();
    }
}
