namespace RENSALIN
{
    /// <summary>
    /// Befehlsarten des RENSALIN-Protokolls; udpBuffer schreibt jede als ihren 4-Zeichen-Text in
    /// den Kopf. Großgeschrieben: kurzes Paket, kleingeschrieben: langes Paket mit 16-Bit-Länge.
    /// </summary>
    public enum udpCommand
    {
        READ,
        WRIT,
        DATA,
        read,
        writ,
        data
    }
}
