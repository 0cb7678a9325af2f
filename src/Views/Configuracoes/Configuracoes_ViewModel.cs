/*
 * Loads ConfigDto once when constructed and uses WebhookConfigService.Save as the save action, so
 * the same loaded object is edited and written back.
 */
using TorroRio.Models;
using TorroRio.Services.Webhook;

namespace TorroRio.Views.Configuracoes;

// Edita AppConfig.json (ConfigDto) pelo WebhookConfigService.
public class Configuracoes_ViewModel : ConfiguracaoDialogo_ViewModel<ConfigDto>
{
    public Configuracoes_ViewModel(WebhookConfigService cfgSvc) : base(cfgSvc.Get(), cfgSvc.Save)
    {
    }
}
