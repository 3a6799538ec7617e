/*
 * Runs utility AI for characters that have directional movement, AI control and an ACUtilityAi
 * component. Behaviours are built into a map keyed by name at load and on every RELOAD event:
 * first a hard-coded "test" behaviour, then whatever BehaviourParser adds from the balancing file.
 * All active entities are re-synced after each build. When an entity is added, its
 * ACUtilityAi.Behavior name selects a Behaviour, whose Apply turns each ActionList into an
 * ActionListExecutor on the component. Each update, every executor scores its list's actions by
 * averaging their scorers and runs the best one, gated by its tick timeout and by whether the
 * previous action has finished.
 */
using System.Collections.Generic;

using UnityEngine;

using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Skills;
using Boomlagoon.JSON;
using FarseerPhysics.Factories;
using Assets.Code.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Collision.Shapes;
using System;
using Assets.Code;
using SelleMex.Game.UtilityAi;

/**
 * 	             1. ActionList (SubTree)
 *                    /                \
 * 2. Action (Branch)                   Action (Branch)
 *           |                                          |
 * 3. Scorer (Leaf)                              Scorer (Leaf)
 * 
 * 
 **/
[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Asynchronous, Layer = 1)]
public class ASUtilityAi : EntityProcessingSystem
{
	
	private WorldRuntime world;
	private ASGameEvent gameEventSystem;

	private Balancing balancing;
	private ASItems items;
	private Map map;
    private ASCharacterCast asCast;
	private ASFarseer asFarseer;
    private ASWatcherNearby asWatcherNearby; 

    private SkillGameInterface sgi;

	private static readonly ILog log = LogManager.GetLogger(typeof(ASUtilityAi));
	private Profiler profiler = new Profiler(1, "ASUtilityAi", BlackBoard.GetTracking());

    /// <summary>
    /// Filled by Reload and looked up through ACUtilityAi.Behavior in OnAdded.
    /// </summary>
    private Dictionary<string, Behaviour> behaviorMap = new Dictionary<string, Behaviour>();

	public ASUtilityAi() : base(Aspect.All(
		 typeof(ACCharacter), typeof(ACMovementDirectional), typeof(ACAiControlled), typeof(ACUtilityAi)
	)) {
	}
	
	public override void LoadContent() {
		if(log.IsDebugEnabled) {
			log.Debug("ASUtilityAi");
		}				

		world = BlackBoard.GetWorld();
		map = BlackBoard.GetMap();
		balancing = BlackBoard.GetBalancing();
		asCast = world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
		asFarseer = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
        asWatcherNearby = world.EntityWorld.SystemManager.GetSystem<ASWatcherNearby>();
        gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();				
		items = entityWorld.SystemManager.GetSystem<ASItems>();

        sgi = new SkillGameInterface(world, map);

        // Subscribing here lets later reload events rebuild the map and reapply behaviours while
        // the game runs.
        EventBus.AddListener(EventBusEvent.RELOAD, Reload);	
		
		Reload();
	}

	private void Reload() {
		if(log.IsInfoEnabled) {
			log.Info("reloading behaviours");
		}

		// Cleared first so behaviours dropped from the file do not linger; if an exception occurs,
		// the map keeps whatever had been added before it.
		behaviorMap.Clear();
        try
        {
            // TEST BEHAVIOUR
            Behaviour test = new Behaviour("test");
            // The chain works because AddListWithTimeout returns the new ActionList and AddAction
            // returns that same list, so all three actions land in combatActions; AddScorer
            // returns its action. The timeout of 5 is in relative clock ticks.
            test
                .AddListWithTimeout("combatActions", 5)
                    .AddAction(new ActionMaximizeDPS()
                        .AddScorer(new ScorerHasTarget())
                        .AddScorer(new ScorerRelativePositiveRank()))
                    .AddAction(new ActionNormalAttack()
                        .AddScorer(new ScorerHasTarget())
                        .AddScorer(new ScorerRelativeNegativeRank()))
                    .AddAction(new ActionSearchForTarget()
                        .AddScorer(new ScorerHasNoOrDeadTarget()));

            test
                .AddListWithTimeout("movementActions", 5)
                    .AddAction(new ActionKeepRange()
                        .AddScorer(new ScorerIsNotInDistance()))
                    .AddAction(new ActionStandStill()
                        .AddScorer(new ScorerIsInDistance()))
                    .AddAction(new ActionFlee()
                        .AddScorer(new ScorerRelativeHealth())
                        .AddScorer(new ScorerIsInDistance()));
                        
            behaviorMap["test"] = test;

            // FILE
            SelleMex.Services.IBalancingFileService fileService = BlackBoard.GetBalancingFileService();
            // The file is optional; without it only the test behaviour is available.
            if (fileService.ExistsFile(balancing.UtilityAiBehaviourFile))
            {
                BehaviourParser.ParseInto(fileService.ReadFile(balancing.UtilityAiBehaviourFile), behaviorMap);
            }
        }
        catch(Exception e)
        {
            if(log.IsErrorEnabled)
            {
                log.ErrorFormat("failed parsing behaviours: {0}", e);
            }                
        }
       
		// sync afterwards
		foreach(Entity entity in base.ActiveEntities) {
			// Re-running OnAdded gives each entity new executors from the rebuilt behaviours; an
			// entity whose behaviour name is no longer in the map keeps its old executors.
			OnAdded(entity);
		}
	}

	public override void OnAdded(Entity entity) {
		base.OnAdded(entity);
		ACUtilityAi uti = entity.GetComponent<ACUtilityAi>();
		if(uti != null && !string.IsNullOrEmpty(uti.Behavior)) {
			Behaviour b = null;
			// Unknown names are ignored, so the component's executors stay as they were.
			if(behaviorMap.TryGetValue(uti.Behavior, out b)) {
				b.Apply(uti);
			}
		}
	}
	
	protected override void Begin() {
		profiler.Begin();
		
		balancing = BlackBoard.GetBalancing();
	}
	
	protected override void End() {
		profiler.End();
	}
	
	public override void Process(Entity entity) {
		ACUtilityAi uti = entity.GetComponent<ACUtilityAi>();
		// A component that has never had a behaviour applied has null executors and is skipped.
		if(uti.ActionListExecutors != null) {
			foreach(var l in uti.ActionListExecutors) {
				l.Execute(world, sgi, entity);
			}
		}
	}

    public class Named
    {
        private string name;
        public string Name { get { return name; } }
        public Named(string _name)
        {
            name = _name;
        }
    }
    /// <summary>
    /// Scorer are leafes and calcuate a 0 - 1 score for Actions.
    /// The scorer decides if and how strong an action wants to be executed.
    /// 
    /// 
    /// 
    /// Actions consisting of multiple scorers. Action executes tasks.
    /// </summary>
    public class Scorer : Named
    {
        /// <summary>
        /// Defaults are maxValue 100 and steepness 2 until Init overwrites both from JSON.
        /// </summary>
        protected float maxValue;
        protected float steepness;
        public Scorer(string _name) : base(_name){
            maxValue = 100;
            steepness = 2;
        }
        /// <summary>
        /// The base scorer scores 0 for every entity; subclasses supply real scores.
        /// </summary>
        public virtual float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            return 0;
        }        
        protected float GetScoreLinear(float score)
        {
            // No clamping: with maxValue 100, a score of 50 gives 0.5 and 150 gives 1.5.
            return score / maxValue;
        }
        protected float GetScoreExponential(float score)
        {
            // Computes (score / maxValue) ^ steepness, e.g. 50 with the defaults gives 0.5 ^ 2 =
            // 0.25, so ratios below 1 are pushed further down.
            return (float)System.Math.Pow(score / maxValue, steepness);
        }
        protected float ReturnDisabler(bool isDisabler)
        {
            // With maxValue 100 a disabler returns -1.25, e.g. paired with a scorer of 1 it
            // averages to -0.125 and drags the action below rivals that score zero.
            return isDisabler ? GetScoreLinear(-125) : GetScoreLinear(0);
        }
        public virtual void Init(string s)
        {
            var obj = JSONObject.Parse(s);
            // Init reads both values from the maxValue and steepness fields of the JSON text.
            maxValue = (float)obj.GetValue("maxValue").Number;
            steepness = (float)obj.GetValue("steepness").Number;
        }
    }
    /// <summary>
    /// Actions combine scorers, calculate a score and execute tasks.
    /// Actions can be planned and can use coroutines.
    /// </summary>
    public class Action : Named
    {
        private List<Scorer> scorers;
        public Action(string _name) : base(_name)
        {
            scorers = new List<Scorer>();
        }
        public Action AddScorer(Scorer scorer)
        {
            scorers.Add(scorer);
            return this;
        }
        public float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            // An action without scorers scores 0.
            if (scorers.Count == 0) return 0;
            float sum = 0;
            foreach (var s in scorers)
            {
                sum += s.GetScore(world, sgi, e);
            }
            // Mean of all scorers, e.g. scores 1 and 0.5 give 0.75.
            return sum / scorers.Count;
        }
        public virtual void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

        }
     
        public virtual void Init(string s)
        {
        }
        /// <summary>
        /// use this for planned actions and coroutines
        /// subclasses overriding this supports planning
        /// </summary>
        public virtual bool IsFinished()
        {
            // Returning true marks the action done right after Execute, so the executor clears it
            // at its next evaluation.
            return true;
        }
        public bool IsPossibleToCancel()
        {
            // Since this is never overridden and returns false, the executor never cancels a
            // running action and waits for IsFinished instead.
            return false;
        }
        public void Cancel()
        {
        }
    }
    /// <summary>
    /// Lists hold actions and calcuate best action based on scores.
    /// You can send a list and a timeout to the utility component.
    /// Composer is used by the behaviour to massively create action lists for scripted ai bots.
    /// Its not recognized by the Utility Ai System.
    /// </summary>
    public class ActionList : Named
    {
        public List<Action> _actions = new List<Action>();
        public ActionList(string _name) : base(_name)
        {
        }
        public ActionList AddAction(Action action)
        {
            _actions.Add(action);
            return this;
        }
        public Action CalcuateBestAction(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            // An empty list yields null.
            if (_actions.Count == 0) return null;
            float maxScore = float.MinValue;
            Action maxAction = null;
            foreach (var a in _actions)
            {
                float score = a.GetScore(world, sgi, e);
                // Strict greater-than keeps the earliest action on ties; starting from
                // float.MinValue ensures the first action wins even with a negative score.
                if (score > maxScore)
                {
                    maxAction = a;
                    maxScore = score;
                }
            }
            return maxAction;
        }
    }
    /// <summary>
    /// The executor executes the action list on entites and holds state.
    /// </summary>
    public class ActionListExecutor : Named
    {
        private ActionList actionList;
        private Action lastAction = null;
        private int lastRelativeCalculationTick = 0;
        /// <summary>
        /// Minimum number of relative clock ticks between two evaluations, e.g. 5 allows at most
        /// one scoring pass every 5 ticks.
        /// </summary>
        private int executeTickTimeout = 0;
        public ActionListExecutor(string _name, int _executeTickTimeout, ActionList _actionList) : base(_name)
        {
            executeTickTimeout = _executeTickTimeout;
            actionList = _actionList;
        }
        public void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            // With timeout 5 and the last calculation at tick 20, evaluation resumes at tick 25.
            // Because the start value is 0, a new executor waits until the relative clock reaches
            // the timeout.
            if (world.Clock.TmpRelativeTicksSinceLastRestart - lastRelativeCalculationTick < executeTickTimeout) return;
            lastRelativeCalculationTick = world.Clock.TmpRelativeTicksSinceLastRestart;
            // Clearing a finished action lets the next evaluation start an action again; with the
            // base IsFinished this happens every time.
            if (lastAction != null && lastAction.IsFinished()) lastAction = null; // reset planned action
            Action bestAction = actionList.CalcuateBestAction(world, sgi, e);
            // An action that wins again while it is still lastAction is not executed a second
            // time.
            if (bestAction != lastAction)
            {
                // An unfinished previous action that cannot be cancelled blocks the switch, and
                // the new best action waits for a later evaluation.
                if (lastAction != null && lastAction.IsPossibleToCancel()) lastAction.Cancel();
                else if (lastAction != null) return; // cancel

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("entity {0} executes {1} in list {2}", e, bestAction.Name, actionList.Name);
                }
                bestAction.Execute(world, sgi, e);
                lastAction = bestAction;
            }
        }
    }
    /// <summary>
    /// Behaviours hold several ActionLists and apply them on an entity.
    /// The behaviour is used by the utility component to provide different behaviours for ai controlled bots.
    /// They are also used in scripts massively using composite pattern.
    /// </summary>
    public class Behaviour : Named
    {
        /// <summary>
        /// tuple construct of action list and associated execution timeout
        /// </summary>
        public List<UKTuple<ActionList, int>> ActionListAndTimeouts;
        public Behaviour(string _name) : base(_name)
        {
        }
        public ActionList AddListWithTimeout(string name, int timeout)
        {
            ActionList actionList = new ActionList(name);
            // Created lazily, so a behaviour without lists keeps it null, and Apply then gives the
            // entity an empty executor list.
            if (ActionListAndTimeouts == null) ActionListAndTimeouts = new List<UKTuple<ActionList, int>>();
            ActionListAndTimeouts.Add(new UKTuple<ActionList, int>(actionList, timeout));
            // Returns the new list rather than the behaviour, so actions can be chained onto it.
            return actionList;
        }           
        public void Apply(ACUtilityAi uti)
        {
            // Existing executors are discarded along with their tick and last-action state.
            if (uti.ActionListExecutors != null) uti.ActionListExecutors.Clear();
            if (uti.ActionListExecutors == null) uti.ActionListExecutors = new List<ActionListExecutor>();
            uti.Behavior = this.Name;
            if (ActionListAndTimeouts != null)
		    {
                foreach(var p in ActionListAndTimeouts)
                {
                    // Each entity gets its own executor per list, but the ActionList and its
                    // Action and Scorer objects are shared by every entity using this behaviour.
                    uti.ActionListExecutors.Add(new ActionListExecutor(p.a.Name, p.b, p.a));
                }                    
		    }
        }
    }

}
