namespace Quantum {
  using System;
  using Photon.Deterministic;
  using static Navigation;

  /// <summary>
  /// The runtime <see cref="NavMeshAgentConfig"/> instance.
  /// </summary>
  [Serializable]
  [Quantum.Migration.IgnoreInAssetObjectCheck]
  public class NavMeshAgentConfig : AssetObject {
    /// <summary>
    /// The default config id.
    /// </summary>
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 2;

    /// <summary>
    /// Navmesh agents should be updated each n'th frame.
    /// </summary>
    [InlineHelpAttribute]
    public Int32 UpdateInterval = 1;

    /// <summary>
    /// The refresh rate of when a navmesh agents target or surrounding obstacles
    /// have changed and the path needs to be recalculated.
    /// The quality of the refresh can also be customized per agent.
    /// </summary>
    [InlineHelpAttribute]
    public PathQuality PathQuality = PathQuality.Good;

    /// <summary>
    /// Cached waypoints are a loose path to the target,
    /// enough to homogeneously (as far as possible) disperse the computing over multiple frames.
    /// Usually, you can stick with a minimum value of 6 waypoints if your pathfinding has little obstacles on the way to the target,
    /// but if there's lots of obstacles, your pathfinding fails often, to you should increase the value to 12.
    /// INFO: minimum are 3 waypoints required, maximum are 255 waypoints
    /// </summary>
    [InlineHelpAttribute]
    public Byte CachedWaypointCount = 6;

    /// <summary>
    /// The maximum time in seconds until a agents search for a path is aborted if no solution is found, default is 5 seconds.
    /// </summary>
    [InlineHelpAttribute]
    public FP MaxRepathTimeout = FP._5;

    /// <summary>
    /// This will enable a more performant, but less accurate line of sight feature.
    /// INFO: Not recommended if the navmesh agent contains ungraceful navmesh obstacles.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean LineOfSightFunneling;

    /// <summary>
    /// The range determines the maximum distance to the waypoint, before the navmesh agent will update the line 
    /// of sight to the waypoint. A lower value means a more accurate simulation with a higher performance usage.
    /// INFO: If the value is 0, the line of sight will be checked everytime the struct agent is updated 
    /// (method: UpdateNavMeshAgent) and reset, which can heavy inpact the performance.
    /// </summary>
    [InlineHelpAttribute]
    public FP DynamicLineOfSightWaypointRange = FP._0;

    /// <summary>
    /// This will enable a more accurate but performance heavy line of sight feature, which may enable and disable 
    /// the line of sight to waypoints multiple times during a single navmesh agent path calculation frame.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean DynamicLineOfSight;

    /// <summary>
    ///  Automatically corrects the target to the nearest walkable area.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean AutomaticTargetCorrection = true;

    /// <summary>
    /// The max correction distance for the above stated feature.
    /// </summary>
    [DrawIf("AutomaticTargetCorrection", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP AutomaticTargetCorrectionRadius = FP._1;

    /// <summary>
    /// Enable a good initial waypoint detection axis. Should enabled only in certain circumstances 
    /// to prevent strong navigation fallback.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean EnableWaypointDetectionAxis;
    
    /// <summary>
    /// Use the axis to narrow the detection radius for waypoints by projecting the position of the navmesh agent 
    /// onto a extended axis with a given origin. This improves crossing waypoint detection significantly.
    /// The axis does not work good for large waypoint distances.
    /// </summary>
    [DrawIf("EnableWaypointDetectionAxis", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP WaypointDetectionAxisExtend = FP._0_50;

    /// <summary>
    /// The above stated projection axis has a given origin.
    /// </summary>
    [DrawIf("EnableWaypointDetectionAxis", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP WaypointDetectionAxisOffset = FP._0;

    /// <summary>
    /// Setting the default detection distance, using WaypointDetectionAxis, the axis is initial shorter 
    /// (2 x WaypointDetectionDistance) to improve pathing in narrow environments.
    /// </summary>
    [InlineHelpAttribute]
    public FP DefaultWaypointDetectionDistance = FP.EN2;

    /// <summary>
    /// Set the agents movement type. The default is a transform based movement, 
    /// meanwhile the rigidbody based movement uses the built-in physics engine, but requires a DynamicBody 
    /// component added to the agent entity. 
    /// </summary>
    [InlineHelpAttribute]
    public MovementType MovementType = MovementType.Transform;

    /// <summary>
    /// Sets how the agent position does match the simulated waypoints.
    /// With the Raycast option, a new query through the physics engine will be performed each frame.
    /// </summary>
    [DrawIf("MovementType", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public VerticalPositioningType VerticalPositioning = VerticalPositioningType.Navmesh;

    /// <summary>
    /// The agents default movement speed. Can be updated in runtime for each agents instance.
    /// </summary>
    [InlineHelpAttribute]
    public FP Speed = FP.FromFloat_UNSAFE(3.5f);

    /// <summary>
    /// The default speed this agent rotates.
    /// </summary>
    [InlineHelpAttribute]
    public FP AngularSpeed = 20;

    /// <summary>
    /// The default speed this agent accelerates and brakes.
    /// </summary>
    [InlineHelpAttribute]
    public FP Acceleration = 20;
    
    /// <summary>
    /// The default stoping distance. This value will be minimal <see cref="Constants.MinStoppingDistance"/>  - 0.05
    /// between the target position. The target position will not be 100% precise, but as accurate as possible.
    /// </summary>
    [InlineHelpAttribute]
    public FP StoppingDistance = FP.EN2;
    
    /// <summary>
    /// Enable smooth agent braking decceleration. 
    /// This might cause a overshoot when reaching the target position (root result of set StoppingDistance).
    /// Can be avoided with very high acceleration speed, but this might cause unwanted behaviour, 
    /// especially if the MovementType is set to Rigidbody.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean AutoBraking;
    
    /// <summary>
    /// This sets at which distance the smooth brake sequence will be started or reset.
    /// </summary>
    [DrawIf("AutoBraking", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP AutoBrakingDistance = FP._0_50;

    /// <summary>
    /// Clamps the agent position to the navmesh. May be used in conjunction with 
    /// OnManualMoveFinished allowing custom agent movement.
    /// </summary>
    [DrawIf("MovementType", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public Boolean ClampAgentToNavmesh;

    /// <summary>
    /// Maximum height to check the nearest walkable navmesh area. If the walkable area is outside the height 
    /// restriction, it won't be considered by agents.
    /// </summary>
    [DrawIf("MovementType", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [DrawIf("ClampAgentToNavmesh", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP ClampAgentToNavmeshCorrection = FP._0_25;

    /// <summary>
    /// False disables the collision with obstacles and other agents
    /// </summary>
    [InlineHelpAttribute]
    public AvoidanceType AvoidanceType = AvoidanceType.Internal;

    /// <summary>
    /// The avoidance quality which defines the the accuracy of the collision avoidance.
    /// Important: Internal navmesh obstacles (marked with attribute/monobehaviour) (which are also used for
    /// avoidance) will only be considert if its AaabbExtend is equal or greater than AvoidanceRadius.
    /// </summary>
    [DrawIf("AvoidanceType", 0, CompareOperator.Greater, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public AvoidanceQuality AvoidanceQuality = AvoidanceQuality.Good;
    
    /// <summary>
    /// Objects with a higher priority (lower is higher) will be avoided a lessor one. If the priority matches the 
    /// avoiding will mutually executed.
    /// </summary>
    [InlineHelpAttribute]
    public Byte Priority = 50;
    
    /// <summary>
    /// The radius of the collider used.
    /// </summary>
    [InlineHelpAttribute]
    public FP AvoidanceRadius = FP._0_50;

    /// <summary>
    /// The layer the agent belongs to for avoidance.
    /// </summary>
    [LayerAttribute]
    [InlineHelpAttribute]
    public Int32 AvoidanceLayer;
    
    /// <summary>
    /// Defines the avoidance layers.
    /// </summary>
    [InlineHelpAttribute]
    public LayerMask AvoidanceMask = (LayerMask)(-1);
    
    /// <summary>
    /// Avoidance is performed using simplified collider so complex navmesh objects doesn't require
    /// too much processing power. 
    /// </summary>
    [DrawIf("AvoidanceType", 2, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public Int32 MaxAvoidanceCandidates = 64;

    /// <summary>
    /// Set true if the navmesh agent should reduce the avoidance while in the proximity of a waypoint.
    /// </summary>
    [DrawIf("AvoidanceType", 0, CompareOperator.NotEqual, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public Boolean ReduceAvoidanceAtWaypoints;

    /// <summary>
    /// The factor by which the avoidance is reduced in the proximity of a waypoint.
    /// </summary>
    [DrawIf("AvoidanceType", 0, CompareOperator.NotEqual, DrawIfMode.Hide)]
    [DrawIf("ReduceAvoidanceAtWaypoints", 1, CompareOperator.Equal, DrawIfMode.Hide)]
    [InlineHelpAttribute]
    public FP ReduceAvoidanceFactor = FP._4;

    /// <summary>
    /// If true, the <see cref="AgentAvoidanceModifier"/> will reduce the agent velocity, else it will 
    /// swerve out only.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean AvoidanceCanReduceSpeed;

    /// <summary>
    /// Enables a debugger drawing of the related objects avoidance area to the Unity gizmo.
    /// </summary>
    [InlineHelpAttribute]
    public Boolean ShowDebugAvoidance;

    /// <summary>
    /// The stopping distance in raw dot net conform integer format.
    /// </summary>
    internal Int64 StoppingDistanceSqrRaw;
    
    /// <summary>
    /// The brking distance in raw dot net conform integer format.
    /// </summary>
    internal Int64 AutoBrakingDistanceSqrRaw;
    
    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig Settings { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig AssetObjectT { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig GetUnityAsset() { return this; }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMeshAgentConfig Create() {
      return AssetObject.Create<NavMeshAgentConfig>();
    }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMeshAgentConfig Create(Action<NavMeshAgentConfig> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// Checks for valid configuration values and overrides them.
    /// </summary>
    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // Values below the minimum are raised to it; StoppingDistance itself keeps the authored
      // value and only the squared cache uses the clamped one.
      FP minStoppingDistance = StoppingDistance;
      if (minStoppingDistance < Constants.MinStoppingDistance) {
        minStoppingDistance = Constants.MinStoppingDistance;
      }

      // Squares the fixed-point raw value with 16 fractional bits: the raw product carries 32
      // fractional bits, adding 32768 (half of 2^16) rounds to nearest, and the shift brings it
      // back to 16. Example: 0.5 has raw 32768, 32768*32768 = 2^30, (2^30 + 32768) >> 16 = 16384,
      // which is raw 0.25. Distances whose raw value passes about 3.0e9 overflow the Int64
      // product.
      StoppingDistanceSqrRaw =  (minStoppingDistance.RawValue * minStoppingDistance.RawValue + 32768L) >> 16;
      // Same rounding square, but AutoBrakingDistance is not clamped, so zero gives zero.
      AutoBrakingDistanceSqrRaw = (AutoBrakingDistance.RawValue * AutoBrakingDistance.RawValue + 32768L) >> 16;

      // At least 3 cached waypoints are kept, and the upper limit is Constants.MaxWaypoints. These
      // fields are written back to the asset, so the clamped value is what later readers see.
      if (CachedWaypointCount < 3) {
        CachedWaypointCount = 3;
      }

      if (CachedWaypointCount > Constants.MaxWaypoints) {
        CachedWaypointCount = Constants.MaxWaypoints;
      }
    }
  }
}
