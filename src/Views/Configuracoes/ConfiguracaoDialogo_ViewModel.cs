using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorroRio.Views.Configuracoes;

// Diálogo que edita uma configuração já carregada e, ao salvar, a grava e fecha com DialogResult = true.
public abstract partial class ConfiguracaoDialogo_ViewModel<TConfig> : ObservableObject
{
    private readonly Action<TConfig> _salvar;

    public TConfig Config { get; }

    protected ConfiguracaoDialogo_ViewModel(TConfig config, Action<TConfig> salvar)
    {
        Config = config;
        _salvar = salvar;
    }

    [RelayCommand]
    private void Salvar(Window janela)
    {
        _salvar(Config);
        janela.DialogResult = true;
    }
}
