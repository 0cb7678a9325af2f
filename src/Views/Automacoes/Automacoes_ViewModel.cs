/*
 * Loads the greeting automation into editable state: its message, image bytes, and seven day rows
 * with their time windows. On save it writes the state back as base64 and a list of days. The rows
 * are built in CarregarAsync, so that must run before the commands are used.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TorroRio.Models;
using TorroRio.Services.Automacoes;

namespace TorroRio.Views.Automacoes;

// Um dia da semana e as suas janelas de horário, para a edição.
public class DiaSaudacao
{
    public int DiaSemana { get; init; }
    /// <summary>
    /// DiaSemana follows DayOfWeek, so 0 is Sunday and gives the pt-BR day name for it.
    /// </summary>
    public string Nome => CultureInfo.GetCultureInfo("pt-BR").DateTimeFormat.GetDayName((DayOfWeek)DiaSemana);
    public ObservableCollection<ConfigHorarioDto> Horarios { get; init; } = new();
}

// Edita a saudação automática (automacoes.json) pelo IAutomacoesStorage.
public partial class Automacoes_ViewModel : ObservableObject
{
    private readonly IAutomacoesStorage _storage;

    [ObservableProperty] private SaudacaoDto saudacao;
    [ObservableProperty] private byte[] imagem;

    public ObservableCollection<DiaSaudacao> Dias { get; } = new();

    public Automacoes_ViewModel(IAutomacoesStorage storage)
    {
        _storage = storage;
    }

    public async Task CarregarAsync()
    {
        var cfg = await _storage.LoadAsync();
        // A file with no greeting starts an empty one, so the bindings always have an object.
        Saudacao = cfg.saudacao ?? new SaudacaoDto { mensagem = "" };
        // An empty or missing image gives null, which the remove command also uses.
        Imagem = string.IsNullOrWhiteSpace(Saudacao.imagem) ? null : Convert.FromBase64String(Saudacao.imagem);

        Dias.Clear();
        for (var dia = 0; dia < 7; dia++)
        {
            // Days not in the saved list get no windows. If a day appears twice, the first entry
            // is used.
            var horarios = Saudacao.dias.FirstOrDefault(d => d.diaSemana == dia)?.horarios ?? [];
            // The collection is new, but it holds the same ConfigHorarioDto objects that
            // Saudacao.dias holds.
            Dias.Add(new DiaSaudacao { DiaSemana = dia, Horarios = new(horarios) });
        }
    }

    [RelayCommand]
    private void EscolherImagem()
    {
        var dialogo = new OpenFileDialog { Filter = "Imagens|*.png;*.jpg;*.jpeg;*.gif;*.bmp" };
        if (dialogo.ShowDialog() == true)
            Imagem = File.ReadAllBytes(dialogo.FileName);
    }

    [RelayCommand]
    private void RemoverImagem() => Imagem = null;

    [RelayCommand]
    private void AdicionarHorario(DiaSaudacao dia) => dia.Horarios.Add(new ConfigHorarioDto { hora_inicio = 8, hora_final = 18 });

    [RelayCommand]
    private void RemoverHorario(ConfigHorarioDto horario)
    {
        // The command receives only the window, so it is removed from whichever day holds it.
        foreach (var dia in Dias)
            dia.Horarios.Remove(horario);
    }

    [RelayCommand]
    private async Task SalvarAsync(Window janela)
    {
        // The image is stored as base64 text, or as null when there is none.
        Saudacao.imagem = Imagem == null ? null : Convert.ToBase64String(Imagem);
        // Days with no windows are left out, and they come back empty on the next load.
        Saudacao.dias = Dias
            .Where(d => d.Horarios.Count > 0)
            .Select(d => new ConfigDiaDto { diaSemana = d.DiaSemana, horarios = d.Horarios.ToList() })
            .ToList();

        // Writes a new AutomacoesDto that holds only saudacao.
        await _storage.SaveAsync(new AutomacoesDto { saudacao = Saudacao });
        // Setting DialogResult closes the window. WPF allows this only when the window was opened
        // with ShowDialog.
        janela.DialogResult = true;
    }
}
