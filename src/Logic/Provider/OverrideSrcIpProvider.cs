/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment changes the
 * value, compared ordinally and including changes to or from null.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        public event Action OnOverrideSrcUpdated;
        private string _overrideSrcIp;

        public string OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var diff = _overrideSrcIp;
                _overrideSrcIp = value;
                if (_overrideSrcIp != diff)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
