/*
 * Credits playtime to accounts at a fixed interval. Every 60 seconds the interval system calls
 * Process for each entity with an ACAccount. Process adds the full interval to both the total and
 * the per-character counters, skipping entities that are being deleted.
 */
using System;
using Artemis;
using Artemis.System;
using SelleMex.Data;
using log4net;
using Artemis.Attributes;
using SelleMex.Game;
using Assets.Code.Common;


[ArtemisEntitySystem(ExecutionType = Artemis.Manager.ExecutionType.Synchronous, GameLoopType = Artemis.Manager.GameLoopType.Update, Layer = SystemLayer.System)]
public class ASPlaytime : IntervalEntityProcessingSystem 
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASPlaytime));
	private const int IntervalInSeconds = 60;
	
	private Profiler profiler = new Profiler(SystemLayer.System, "ASPlaytime", BlackBoard.GetTracking());
	
	
	public ASPlaytime ()
		: base (TimeSpan.FromSeconds (IntervalInSeconds), Aspect.One(typeof(ACAccount)))
	{
	} // ASPlaytime
	
	
	protected override void Begin ()
	{
		profiler.Begin ();
	}
	
	
	protected override void End ()
	{
		profiler.End ();
	} // End
	
	
	public override void LoadContent ()
	{
		if (log.IsDebugEnabled)
			log.Debug ("PLAYtIME");
	} // LoadContent
	

	public override void Process (Entity entity)
	{
		var acc = entity.GetComponent<ACAccount>();
		if (acc != null && !entity.DeletingState) {
			// The whole 60 seconds is added however much of the interval the account existed, so
			// playtime grows in one-minute steps.
			acc.PlaytimeTotal += IntervalInSeconds;
			acc.PlaytimeCharacter += IntervalInSeconds;
		} // if
	} // Process
} // ASPlaytime
