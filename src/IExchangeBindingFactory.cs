using Rendario.Mail.ExchangeService;

namespace Rendario.Mail
{
    /// <summary>Creates connections to exchange servers from exchange binding data.</summary>
    public interface IExchangeBindingFactory
    {
        /// <summary>Gets a binding.</summary>
        IExchangeService GetBinding(ExchangeBindingData bindingData);
    }
}
