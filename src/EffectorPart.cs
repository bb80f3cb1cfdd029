using System.Collections.Generic;
using System.Linq;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using Newtonsoft.Json;

/// <summary>
/// A part that is also an effector on a driver. Registering it adds it to the driver's effectors
/// and, when that driver is running, registers it on the board at once. It is animated by a
/// movement from 0 to 1, and may follow another part (its leader).
/// </summary>
public abstract class EffectorPart : Part, IHardwareEffector, IAnimatable
{
    /// <summary>
    /// The name of the driver the project file puts this part on.
    /// </summary>
    [JsonProperty] public string driver = string.Empty;

    /// <summary>
    /// The name of the part whose movement this one follows (empty for none), and how far (0..1)
    /// it is pulled toward it.
    /// </summary>
    [JsonProperty] public string leader = string.Empty;
    [JsonProperty] public float leaderInfluence;

    private MovementAnimatableDriver animatableDriver;
    private IMovementPostProcessor followerPostProcessor;

    public virtual IAnimatableDriver GetAnimatableDriver()
    {
        if (animatableDriver == null)
        {
            animatableDriver = new MovementAnimatableDriver(this, GetStartMovement());
        }
        return animatableDriver;
    }

    /// <summary>
    /// The movement the part rests at before anything moves it: its low end unless the part
    /// knows its start.
    /// </summary>
    protected virtual float GetStartMovement()
    {
        return 0f;
    }

    /// <summary>
    /// The post processor that makes this part follow its leader; null without a leader in the
    /// project.
    /// </summary>
    [JsonIgnore]
    public IMovementPostProcessor postProcessorAsFollower
    {
        get
        {
            if (followerPostProcessor == null && !string.IsNullOrEmpty(leader))
            {
                EffectorPart leaderPart = PartDepot.Instance.GetParts<EffectorPart>().FirstOrDefault(p => p.Name == leader);
                if (leaderPart != null)
                {
                    followerPostProcessor = new MovementPostProcessor_FollowLeader(leaderPart, this, leaderInfluence);
                }
            }
            return followerPostProcessor;
        }
    }

    /// <summary>
    /// The post processors of the parts that follow this one.
    /// </summary>
    [JsonIgnore]
    public List<IMovementPostProcessor> postProcessorsAsLeader
    {
        get
        {
            return PartDepot.Instance.GetParts<EffectorPart>()
                .Select(p => p.postProcessorAsFollower)
                .Where(postProcessor => postProcessor != null && postProcessor.Leader == this)
                .ToList();
        }
    }

    /// <summary>
    /// True while the driver this part is on is connected to its board, so its motion reaches the
    /// hardware.
    /// </summary>
    [JsonIgnore]
    public bool live
    {
        get
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
            return controller != null && SerialCommsManager.Instance.controllerMetaData[controller].Status == SerialControllerStatus.Connected;
        }
    }

    public abstract ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target);

    /// <summary>
    /// The curve this part's board plays for a movement curve: the movement curve itself unless
    /// the part plays something else.
    /// </summary>
    public virtual ISerialCurve ConvertCurveToSerialCurve(BezierCurve curve)
    {
        return curve;
    }

    public string GetSerialIdentifier()
    {
        return GenerateSerialHardwareConfiguration(null).GetIdentifier();
    }

    public void RegisterWithSerialController(SerialController controller)
    {
        SerialCommsManager.Instance.RegisterEffector(this, controller);
    }

    public void DeregisterWithSerialController()
    {
        SerialCommsManager.Instance.DeregisterEffector(this);
    }
}
