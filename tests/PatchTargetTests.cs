/*
 * Every target except eInvalidTarget must come back unchanged after a round trip through its
 * string name, and the short name pts must also read as ePublicTest.
 */
using System;
using PatchUtil;
using Xunit;

namespace JaltevoTests
{
    public class PatchTargetTests
    {
        [Fact]
        public void GetPatchTargetFromString_ReadsBackEveryTargetName()
        {
            foreach (EPatchTarget target in Enum.GetValues(typeof(EPatchTarget)))
            {
                if (target == EPatchTarget.eInvalidTarget)
                {
                    continue;
                }

                Assert.Equal(target, PatchUtilities.GetPatchTargetFromString(PatchUtilities.getPatchTargetString(target)));
            }

            Assert.Equal(EPatchTarget.ePublicTest, PatchUtilities.GetPatchTargetFromString("pts"));
        }
    }
}
