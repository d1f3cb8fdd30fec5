namespace RENSALIN
{
    /// <summary>
    /// Zähleranbindung eines Kopierers über dessen eigenes Protokoll (CopierData.sockCanon);
    /// bisher wird nur der Typ gehalten.
    /// </summary>
    public class Canon
    {
    }
}
