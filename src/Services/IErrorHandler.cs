/*
 * Defines one entry point that receives any exception for shared handling.
 */
using System.Threading.Channels;

namespace NorroRia.Services;

public interface IErrorHandler
{
    void HandleError(Exception ex);
}
