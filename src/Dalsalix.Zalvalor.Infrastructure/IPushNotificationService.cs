using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// The calling service's notifier.
    /// </summary>
    public interface IPushNotificationService
    {
        /// <summary>
        /// Takes any object; how it is sent rests with the implementation.
        /// </summary>
        Task NotifyAsync(object message);
    }
}
