/*
 * Delegates for deferred calls that return a ClientResult asynchronously.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Norvetra.Library
{
    public delegate Task<ClientResult> ParamsAction();

    public delegate Task<ClientResult<T>> ParamsAction<T>();
}
