// TEMPORARY (lead): placeholder while CCContainer.3.cs is being joined; deleted before commit.
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.API;
namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        public void DoQueueChange(ATUri a_superVisor, ATCallCenterQueueActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction) { throw new NotImplementedException(); }
        private List<(CCContainerUser user, int position, int newPosition)> AdjustAgentsPositions(CCQueue q, List<(CCContainerUser user, int position, int newPosition)> l) { return l; }
    }
}
