using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Design;

namespace Welsaria.Peldenor.Core.Configuration.CBus
{
  /// <summary>
  /// Implements the incremental group address value strategy per C-Bus application.
  /// For new strategies, create a new implementation class derived from the 
  /// `AbstractGroupAddressValueStrategy` and use it in `XXXDesigner.GetValue(datapoint)`.
  /// </summary>
  public class CBusGroupAddressValueStrategy : AbstractGroupAddressValueStrategy
  {
    internal enum CBusApplication
    {
      Free,
      Lighting,
      Heating,
      EnableControl
    }

    /// <summary>
    /// Ranges are inclusive. Free covers 0 to 4094; Lighting runs from 0x3000 to 0x5EFE, Heating
    /// from 0x8800 to 0x88FE, and EnableControl from 0xCB00 to 0xCBFE.
    /// </summary>
    internal static readonly Dictionary<CBusApplication, (int fromInclusive, int toInclusive)> ApplicationRanges = new Dictionary<CBusApplication, (int fromInclusive, int toInclusive)> 
    {
      {
        CBusApplication.Free, (0, 4094) 
      }, 
      {
        CBusApplication.Lighting, (12288, 24318) 
      },
      {
        CBusApplication.Heating, (34816, 35070)
      },
      {
        CBusApplication.EnableControl, (51968, 52222)
      }
    };
    internal const int CC_OO = 2000;
    internal const int CC_EN = 2001;

    /// <summary>
    /// The used values considered by the main strategy.
    /// </summary>
    private IEnumerable<int> m_usedValues = Enumerable.Empty<int>();

    /// <summary>
    /// Stores an `IncrementalGroupAddressValueStrategyHelper` per application.
    /// </summary>
    private readonly Dictionary<CBusApplication, IncrementalGroupAddressValueStrategyHelper> m_applicationStrategies = new Dictionary<CBusApplication, IncrementalGroupAddressValueStrategyHelper>();

    /// <summary>
    /// The whole strategy spans 0x0000 to 0xFFFE; the actual per-application ranges come from
    /// ApplicationRanges.
    /// </summary>
    public CBusGroupAddressValueStrategy() : base(0x0000, 0xFFFE, 0xFFFF, 0xFFFF)
    {    
    }

    public override IEnumerable<int> UsedValues {
      set {
        // The helpers keep the set received when they were first created, so this must be assigned
        // before the first GetValue call.
        m_usedValues = value;
      }
    }

    public override IEnumerable<int> UsedSupervisionValues {
      // Ignore supervision values of other products for now.
      set {
      }
    }

    public override int GetValue(IEnumerable<GroupAddressDatapoint> datapoints)
    {
      // Only the first datapoint's main CC picks the application, so datapoints must not be empty.
      var cc = datapoints.First().Datapoint.MainCC.Id;

      IncrementalGroupAddressValueStrategyHelper helper;
      switch(cc)
      {
        case CC_OO: {
          helper = GetApplicationStrategy(CBusApplication.Lighting);
          break;
        }
        case CC_EN: {
          helper = GetApplicationStrategy(CBusApplication.EnableControl);
          break;
        }
        default: 
        {
          helper = GetApplicationStrategy(CBusApplication.Free);
          break;
        }
      }

      // This should usually be sufficient. At least for now, we will not worry about it...
      int resultGroupAddr;
      try
      {
        resultGroupAddr = GetGroupAddress(helper);
      }
      catch(NoMoreGroupAddressException)
      {
        // When the chosen application's range runs out, a Free address is used instead; if Free is
        // also exhausted, the exception propagates.
        resultGroupAddr = GetGroupAddress(GetApplicationStrategy(CBusApplication.Free));
      }
      return resultGroupAddr;
    }

    private int GetGroupAddress(IncrementalGroupAddressValueStrategyHelper appStrategy)
    {
      // Skip addresses ending with FF (since they mean "all" in most CGate contexts).
      int groupAddr = appStrategy.GetValue();
      // One retry is enough because with step 1 the next value ends in 0x00, assuming the helper
      // returns sequential values.
      if((groupAddr & 0xFF) == 0xFF) 
      {
        groupAddr = appStrategy.GetValue();
      }
      return groupAddr;
    }

    private IncrementalGroupAddressValueStrategyHelper GetApplicationStrategy(CBusApplication app)
    {
      // Each application keeps a single helper, so allocation continues from where the last call
      // stopped.
      if(!m_applicationStrategies.TryGetValue(app, out IncrementalGroupAddressValueStrategyHelper result)) 
      {
        var (fromInclusive, toInclusive) = ApplicationRanges[app];
        result = new IncrementalGroupAddressValueStrategyHelper(fromInclusive, toInclusive, 1)
        {
          UsedValues = m_usedValues
        };
        m_applicationStrategies[app] = result;
      }
      return result;
    }

    public override int GetSupervisionValue(BusFunction function, Library.ChannelTypes.Datapoint datapoint, Library.WidgetTypes.WidgetDatapoint widgetDatapoint)
    {
      throw new System.InvalidOperationException();
    }
  }



}
