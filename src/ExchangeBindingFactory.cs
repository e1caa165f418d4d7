using System.Net;
using Rendario.Mail.ExchangeService;

namespace Rendario.Mail
{
    /// <summary>
    /// Provides a mechanism to create connections to exchange servers, using
    /// exchange binding data.
    /// </summary>
    public class ExchangeBindingFactory : IExchangeBindingFactory
    {
        /// <summary>
        /// Gets a binding.
        /// </summary>
        /// <param name="bindingData">The binding data.</param>
        /// <returns></returns>
        public IExchangeService GetBinding(ExchangeBindingData bindingData)
        {
            var service = new ExchangeServiceBinding();
            // The credentials carry the domain separately from the user name, so the domain must
            // not also be folded into the user name.
            service.Credentials = new NetworkCredential(bindingData.UserName, bindingData.Password, bindingData.Domain);
            // The endpoint is always HTTPS with the standard EWS path, so Server holds only the
            // host name, optionally with a port.
            service.Url = string.Format("https://{0}/EWS/Exchange.asmx", bindingData.Server);
            service.RequestServerVersionValue = new RequestServerVersion();
            service.Timeout = bindingData.TimeOut;
            // This version header is sent with every request.
            service.RequestServerVersionValue.Version = ExchangeVersionType.Exchange2007_SP1;
            return service;
        }
    }
}
