/*
 * Defines a worker controlled by parameterless Start and Stop calls.
 */
namespace PrinterAgent.Core.Services;

public interface IBackgroundWorker
{
    void Start();
    void Stop();
}
