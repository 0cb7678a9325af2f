namespace TorroRio.Helpers;

public static class PhoneFormatHelper
{
    // "5511912345678" ou "11912345678" -> "+55 (11) 91234-5678"; qualquer outra coisa volta como veio.
    public static string FormatBrazilPhone(string numero)
    {
        var nacional = SomenteDigitosNacional(numero);
        if (nacional is null || !numero.All(char.IsDigit)) return numero;

        return $"+55 ({nacional[..2]}) {nacional[2..^4]}-{nacional[^4..]}";
    }

    // Dígitos do número sem o 55 do país: DDD + 8 ou 9 dígitos, ou null se não tiver esse tamanho.
    internal static string? SomenteDigitosNacional(string? numero)
    {
        var digitos = new string((numero ?? "").Where(char.IsDigit).ToArray());
        if (digitos.Length is 12 or 13 && digitos.StartsWith("55"))
            digitos = digitos[2..];

        return digitos.Length is 10 or 11 ? digitos : null;
    }
}
