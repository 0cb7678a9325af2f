/*
 * Greeting auto-reply settings: on/off flag, text, optional base64 image, the minimum hours
 * between replies to one contact, and hour windows per weekday.
 */
namespace TorroRio.Models;

public class AutomacoesDto
{
    public SaudacaoDto? saudacao { get; set; }
}

public class SaudacaoDto
{
    public bool ativo { get; set; }
    public required string mensagem { get; set; }
    public string? imagem { get; set; }
    public int horasEntreMensagem { get; set; } = 8; // 🔥 UM INT
    public List<ConfigDiaDto> dias { get; set; } = [];
}

public class ConfigDiaDto
{
    public required int diaSemana { get; set; } // 0..6
    public required List<ConfigHorarioDto> horarios { get; set; }
}

public class ConfigHorarioDto
{
    /// <summary>
    /// Whole hours with an exclusive end, so a window of 8..18 matches from 08:00 through 17:59.
    /// </summary>
    public required int hora_inicio { get; set; }
    public required int hora_final { get; set; }
}
