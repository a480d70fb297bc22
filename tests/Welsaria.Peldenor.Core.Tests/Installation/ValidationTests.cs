using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Configuration;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Welsaria.Peldenor.Core.Validation;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Installation
{
    /// <summary>
    /// The validation job: Validator over the computed design lists the inputs to validate, each
    /// with the outputs of its link. An input left unlinked has nothing to validate and is left out.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class ValidationTests
    {
        [Fact]
        public void ValidationListsTheLinkedInputAndLeavesTheUnlinkedOneOut()
        {
            using (var fixture = new TestInstallation().Design())
            {
                new LinkComputer(fixture.Installation).ComputeLinks(CancellationToken.None, null);

                var validator = new Validator(Design.InstallationDesigner.GetInstallation());

                ValidableDomain room = Assert.Single(validator.Domains);
                Assert.Equal("Living room", room.Domain.Name);
                ValidableDevice pushButton = Assert.Single(room.Devices);
                Assert.Equal(fixture.PushButton.Id, pushButton.Device.Id);
                // Of the two push button channels, only the linked left one is an input to validate
                Assert.Equal(new[] { "left", "right" }, pushButton.Device.GetFunctions().Select(f => f.Channel.Id));
                ValidableInput input = Assert.Single(pushButton.Inputs);
                Assert.Equal(fixture.PushButton.GetFunction("left").Id, input.Function.Id);
                Assert.Equal(fixture.Link.Id, input.Link.Id);
                ValidableOutput lamp = Assert.Single(input.Outputs);
                Assert.Equal(fixture.Lamp.Id, lamp.Function.Id);
                Assert.Equal(fixture.Actuator.Id, lamp.BusDevice.Id);

                // Nothing is tested yet; an output found wrong makes its input, device and room invalid
                Assert.Equal(FunctionState.Untested, room.State);
                input.State = FunctionState.Validated;
                lamp.SetState(input, FunctionState.Invalid);
                Assert.Equal(FunctionState.Invalid, room.State);
            }
        }
    }
}
