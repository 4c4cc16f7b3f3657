/*
 * Describes radios that can be controlled over a serial CAT link and keeps a fixed catalog of
 * them. RadioModel holds one radio's details: protocol, CI-V address, default baud rate, frequency
 * digit count, stop bits and whether CW can be sent over CAT. RadioCatalog builds its All array
 * through four per-family helpers that fix brand, protocol, digit count and stop bits, so each
 * entry supplies only its name and baud rate. Callers pick a model by array position, by name
 * through IndexOf, or through Default.
 */
using System;
using System.IO.Ports;

namespace CwDecoder.Core
{
    /// <summary>
    /// Modelo de rádio com suas características de controle via serial (CAT).
    /// </summary>
    public sealed class RadioModel
    {
        public string Brand { get; }
        public string Name { get; }
        public RadioProtocol Protocol { get; }
        /// <summary>Endereço CI-V do rádio (apenas Icom).</summary>
        public byte CivAddress { get; }
        public int DefaultBaud { get; }
        public int FreqDigits { get; }          // quantos dígitos o modelo devolve em FA/IF
        public System.IO.Ports.StopBits Stop { get; }
        /// <summary>Indica se o modelo oferece CW via CAT.</summary>
        public bool CwViaCat { get; }

        /// <summary>
        /// Gives, for example, "ICOM IC-7300". IndexOf accepts this form as well as the bare name.
        /// </summary>
        public string DisplayName => Brand + " " + Name;

        /// <summary>
        /// The parameters after baud are optional, so a call with only five arguments gets 9
        /// digits, one stop bit and CW via CAT enabled.
        /// </summary>
        public RadioModel(string brand, string name, RadioProtocol protocol, byte civ,
                          int baud, int digits = 9, System.IO.Ports.StopBits stop = System.IO.Ports.StopBits.One, bool cwViaCat = true)
        {
            Brand = brand; Name = name; Protocol = protocol; CivAddress = civ;
            DefaultBaud = baud; FreqDigits = digits; Stop = stop; CwViaCat = cwViaCat;
        }

        public override string ToString() => DisplayName;
    }

    public static class RadioCatalog
    {
        /// <summary>
        /// Icom entries take the CI-V address from the caller and use 9 frequency digits. The baud
        /// rate defaults to 19200.
        /// </summary>
        private static RadioModel Ic(string n, byte a, int baud = 19200, bool cw = true)
            => new RadioModel("ICOM", n, RadioProtocol.Icom, a, baud, 9, System.IO.Ports.StopBits.One, cw);
        /// <summary>
        /// Yaesu ASCII and Kenwood entries pass 0 as the CI-V address, because that field applies
        /// only to Icom.
        /// </summary>
        private static RadioModel Ya(string n, int baud, int digits)
            => new RadioModel("YAESU", n, RadioProtocol.YaesuAscii, 0, baud, digits, System.IO.Ports.StopBits.One, true);
        /// <summary>
        /// For the older 8-byte Yaesu protocol, every entry gets 8 digits, two stop bits and CW via
        /// CAT switched off.
        /// </summary>
        private static RadioModel Yl(string n, int baud)
            => new RadioModel("YAESU", n, RadioProtocol.YaesuLegacy, 0, baud, 8, System.IO.Ports.StopBits.Two, false);
        private static RadioModel Kw(string n, int baud)
            => new RadioModel("KENWOOD", n, RadioProtocol.Kenwood, 0, baud, 11, System.IO.Ports.StopBits.One, true);

        // CI-V (Icom) — endereço e baud de cada modelo.
        public static readonly RadioModel[] All = new RadioModel[]
        {
            Ic("IC-7300",   0x94, 19200, true),
            Ic("IC-7610",   0x98, 19200, true),
            Ic("IC-705",    0xA4, 19200, true),
            Ic("IC-9700",   0xA2, 19200, true),
            Ic("IC-7100",   0x88, 19200, true),
            Ic("IC-7851",   0x8E, 19200, true),
            Ic("IC-7800",   0x6A, 19200, true),
            Ic("IC-7700",   0x74, 19200, true),
            Ic("IC-7600",   0x7A, 19200, true),
            Ic("IC-7410",   0x80, 19200, true),
            Ic("IC-7200",   0x76, 19200, true),
            Ic("IC-7000",   0x70, 19200, true),
            Ic("IC-9100",   0x7C, 19200, true),
            Ic("IC-756PRO III", 0x6E, 19200, false),
            Ic("IC-746PRO", 0x66, 19200, false),
            Ic("IC-706MKIIG", 0x58, 19200, false),
            Ic("IC-718",    0x5E, 4800, false),
            // genérico (endereço 0x94)
            Ic("CI-V generico", 0x94, 19200, true),

            // Yaesu CAT ASCII
            Ya("FT-2000",       4800, 8),
            Ya("FTDX-5000",     4800, 8),
            Ya("FTDX-3000",     4800, 9),
            Ya("FTDX-1200",     4800, 8),
            Ya("FT-950",        4800, 8),
            Ya("FT-450D",       4800, 8),
            Ya("FT-991A",      38400, 9),
            Ya("FT-891",        9600, 9),
            Ya("FT-710",       38400, 9),
            Ya("FTDX-10",      38400, 9),
            Ya("FTDX-101D/MP", 38400, 9),

            // Yaesu protocolo antigo de 8 bytes (sem CW via CAT)
            Yl("FT-817",   4800),
            Yl("FT-857D",  9600),
            Yl("FT-897D",  9600),

            // Kenwood CAT ASCII
            Kw("TS-590S/SG", 9600),
            Kw("TS-890S",  115200),
            Kw("TS-990S",  115200),
            Kw("TS-480HX/SAT", 9600),
            Kw("TS-2000",  9600),
            Kw("TS-870S",  9600),
            Kw("TS-570D/S", 9600),
        };

        /// <summary>
        /// This depends on array order, so moving the IC-7300 entry changes which model is the
        /// default.
        /// </summary>
        public static RadioModel Default => All[0];

        /// <summary>
        /// Returns the index of the first entry whose Name or DisplayName matches, ignoring case.
        /// It returns -1 for null, blank or unknown input. Both "ft-891" and "YAESU FT-891" give
        /// the same index.
        /// </summary>
        public static int IndexOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return -1;
            // Trimming lets padded input such as " IC-705 " still match.
            name = name.Trim();
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(All[i].DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
