namespace TorroRio.Helpers;

public static class PhoneValidator
{
    private static readonly HashSet<int> Ddds =
    [
        11, 12, 13, 14, 15, 16, 17, 18, 19, 21, 22, 24, 27, 28,
        31, 32, 33, 34, 35, 37, 38, 41, 42, 43, 44, 45, 46, 47, 48, 49,
        51, 53, 54, 55, 61, 62, 63, 64, 65, 66, 67, 68, 69,
        71, 73, 74, 75, 77, 79, 81, 82, 83, 84, 85, 86, 87, 88, 89,
        91, 92, 93, 94, 95, 96, 97, 98, 99
    ];

    // Número brasileiro, com ou sem 55, com DDD: celular de 9 dígitos (começa com 9);
    // o fixo de 8 dígitos (começa com 2 a 5) só quando permitirFixo.
    public static bool IsValidBrazilPhone(string numero, bool permitirFixo)
    {
        if (string.IsNullOrWhiteSpace(numero) || numero.Any(c => !char.IsDigit(c) && !" +-().".Contains(c)))
            return false;

        var nacional = PhoneFormatHelper.SomenteDigitosNacional(numero);
        if (nacional is null || !Ddds.Contains(int.Parse(nacional[..2])))
            return false;

        return nacional.Length == 11
            ? nacional[2] == '9'
            : permitirFixo && nacional[2] is >= '2' and <= '5';
    }
}
