/*
 * Contract for an application whose work is started by one parameterless Run call.
 */
namespace FtpClient.Abstract
{
    public interface IApp
    {
        void Run();
    }
}
