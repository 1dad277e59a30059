/*
 * Forwards particle trigger events to the first receiver found on this object or its parents, such
 * as HerobrineMinion.
 */
using UnityEngine;

namespace Alnolin.HerobrineMod
{
    public class ParticleCallback : MonoBehaviour
    {
        public interface ICallbackReceiver
        {
            void OnPartTrigger();
        }

        private ICallbackReceiver Receiver;

        private void Awake()
        {
            Receiver = gameObject.GetComponentInParent<ICallbackReceiver>();
        }

        private void OnParticleTrigger()
        {
            Receiver.OnPartTrigger();
        }
    }
}
