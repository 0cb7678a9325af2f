using TorroRio.Models;
using TorroRio.Services.NodeSidecarConfig;
using TorroRio.Views.Configuracoes;

namespace TorroRio.Views.ConfiguracoesWppConnect;

// Edita config.json do wpp-server pelo NodeSidecarConfigService; o que a tela não mostra fica como foi lido.
public class ConfiguracoesWppConnect_ViewModel : ConfiguracaoDialogo_ViewModel<ConfigWppConnectDto>
{
    public ConfiguracoesWppConnect_ViewModel(NodeSidecarConfigService cfgSvc) : base(cfgSvc.Load(), cfgSvc.Save)
    {
    }
}
