using Unity.Netcode;

namespace Alnolin.HerobrineMod.Networking
{
    /// <summary>
    /// Added to StartOfRound by StartOfRoundPatch.AwakePatch.
    /// </summary>
    public class HerobrineNetworking : NetworkBehaviour
    {
    }
}
