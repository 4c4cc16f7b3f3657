namespace CwDecoder.Core;

/// <summary>
/// Ponte tra i gestori di elemento (<see cref="ElementHandler"/>) e la finestra principale.
/// </summary>
public interface IRxSink
{
    /// <summary>Testo decodificato da aggiungere al log RX.</summary>
    void CommitRx(string text);

    /// <summary>Il gestore <paramref name="h"/> ha finito e va ritirato.</summary>
    void RetireHandler(ElementHandler h);

    /// <summary>Il gestore <paramref name="h"/> ha prodotto nuovo testo.</summary>
    void OnText(ElementHandler h);
}

/// <summary>
/// Protocollo CAT della radio: Icom, Yaesu ASCII, Yaesu legacy, Kenwood.
/// </summary>
public enum RadioProtocol { Icom, YaesuAscii, YaesuLegacy, Kenwood }

/// <summary>Stato del collegamento CAT: spento, nessun dato, in linea.</summary>
public enum RadioState { Off, NoData, Online }
