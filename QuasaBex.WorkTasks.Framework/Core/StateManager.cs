/*
 * Runs a stack-based state machine in which each state name maps to a view model type through
 * MapsToStateAttribute. Entering a state pushes the current one onto the stack and resolves a
 * fresh view model. Completing a state disposes it and returns to the state below, or raises
 * Finish when nothing is below. Each transition and completion writes the stack to the persistence
 * provider as comma-separated entries, with each state's context and callback key stored under
 * their own keys, so Start can rebuild the stack instead of entering the initial state. Locator
 * (menu) states can unwind the stack to the single Root state. Start must run first, because it
 * supplies the navigator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using QuasaBex.WorkTasks.Framework.Exceptions;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;

namespace QuasaBex.WorkTasks.Framework.Core
{
    public class StateManager : IStateManager
    {
        /// <summary>
        /// Persisted key whose value lists the stack bottom first as "Id:identifier" entries; the
        /// identifier part is empty when the state stored nothing.
        /// </summary>
        private const string StateCacheKey = "StateCache";
        /// <summary>
        /// Suffixes joined to a state's identifier to form the keys of its serialized context and
        /// its callback key.
        /// </summary>
        private const string ContextKey = "Context";
        private const string CallbackKey = "Callback";

        /// <summary>
        /// Taken only while a completion pops the stack; transitions do not take it.
        /// </summary>
        private readonly object synchronization = new object();

        /// <summary>
        /// Every state this manager can enter, built once in the constructor; a name missing here
        /// ends any transition with TransitionException.
        /// </summary>
        private readonly IDictionary<string, Type> stateToViewModelMap = new Dictionary<string, Type>();
        /// <summary>
        /// Only states whose attribute has a LocatorState other than None, keyed by state name.
        /// </summary>
        private readonly IDictionary<string, MapsToStateAttribute> locatorStateMap = new Dictionary<string, MapsToStateAttribute>();
        /// <summary>
        /// States below the current one, with the state to return to on top; entries keep their
        /// view models until popped and disposed, and have no handlers attached while stacked.
        /// </summary>
        private readonly Stack<IState> cachedStates = new Stack<IState>();
        /// <summary>
        /// States whose saved entry ends the persisted list when they sit in the stack, so a
        /// restart resumes at them.
        /// </summary>
        private readonly IList<string> checkpointStates = new List<string>();
        /// <summary>
        /// One shared instance handed to every view model's LoadContext and updated whenever the
        /// current state changes.
        /// </summary>
        private readonly ApplicationStateInfo appInfo = new ApplicationStateInfo();

        private IUINavigator uiNavigator;
        private IPersistenceProvider persistenceProvider;
        private IDependencyInjectionFactory dependencyInjectionFactory;

        private IList<Type> parameterizedViewModels;
        /// <summary>
        /// Created in the constructor when a parameterized type implements ILocatorViewModel
        /// without a state mapping; it is given to the navigator in Start, told each new current
        /// state, and disposed in Stop.
        /// </summary>
        private ILocatorViewModel locatorViewModel;

        public StateManager(IPersistenceProvider persistenceProvider, IList<Type> parameterizedViewModels, IDependencyInjectionFactory dependencyInjectionFactory)
        {
            // An empty list could map no states, so construction is refused.
            if (parameterizedViewModels == null || parameterizedViewModels.Count == 0)
            {
                throw new ArgumentNullException("parameterizedViewModels", "StateManager needs atleast 1 ViewModel to work");
            }

            this.persistenceProvider = persistenceProvider;

            // A null factory leaves the field null, yet resolving view models and the locator
            // depends on it.
            if (dependencyInjectionFactory != null)
            {
                this.dependencyInjectionFactory = dependencyInjectionFactory;
            }

            this.parameterizedViewModels = parameterizedViewModels;

            // The map is built here, so duplicate or Root errors in the attributes and creation of
            // the locator happen at construction, before Start.
            this.LoadStateToViewModelMap();
        }

        public event EventHandler Finish;

        public IState CurrentState { get; private set; }

        public virtual void Start(IUINavigator navigator, string initialState)
        {
            if (navigator == null)
            {
                throw new ArgumentNullException("navigator", "StateManager needs UI Navigator to work");
            }

            if (string.IsNullOrWhiteSpace(initialState))
            {
                throw new ArgumentNullException("initialState", "Cannot start the State machine with empty State");
            }

            this.uiNavigator = navigator;

            // The locator is handed over before the first navigation so the menu exists when the
            // first page is shown.
            if (this.locatorViewModel != null)
            {
                this.uiNavigator.SetLocator(this.locatorViewModel);
            }

            string applicationState = null;
            if (this.persistenceProvider != null)
            {
                applicationState = this.persistenceProvider.GetValue(StateCacheKey);
            }

            // A saved stack takes priority, so initialState is used only when nothing was saved or
            // no provider exists.
            if (string.IsNullOrWhiteSpace(applicationState))
            {
                this.TransitionToState(initialState, null, false);
            }
            else
            {
                this.LoadApplicationState(applicationState);
            }
        }

        public virtual void Stop()
        {
            // The current state is only detached here; the stacked states are disposed top first
            // along with their view models.
            this.ClearCurrentState();

            while (this.cachedStates.Any())
            {
                var stateInstance = this.cachedStates.Pop();
                stateInstance.ViewModel.Dispose();
                stateInstance.Dispose();
            }

            if (this.locatorViewModel != null)
                this.locatorViewModel.Dispose();
        }

        public void ResetApplicationCache()
        {
            // Clears only the persisted data; the in-memory stack and current state are untouched.
            if (this.persistenceProvider == null)
            {
                return;
            }

            string applicationState = this.persistenceProvider.GetValue(StateCacheKey);
            if (!string.IsNullOrWhiteSpace(applicationState))
            {
                var states = applicationState.Split(new[] { ',' }, StringSplitOptions.None);
                if (states.Length != 0)
                {
                    // State entry (i.e Search:81817c7b-4ff5-435a-97a3-b2d863b5dde8)
                    foreach (var state in states)
                    {
                        var stateToken = state.Split(new[] { ':' }, StringSplitOptions.None);
                        // Entries with an empty identifier stored no context or callback, so there
                        // is nothing to remove for them.
                        if (stateToken.Length == 2 && !string.IsNullOrWhiteSpace(stateToken[1]))
                        {
                            this.persistenceProvider.RemoveValue(stateToken[1] + ContextKey);
                            this.persistenceProvider.RemoveValue(stateToken[1] + CallbackKey);
                        }
                    }
                }
            }

            this.persistenceProvider.RemoveValue(StateCacheKey);
        }

        private void OnStateChanged(object sender, StateChangeEventArgs eventArgs)
        {
            // A change raised by the locator view model is treated as a menu selection, which may
            // unwind the stack instead of pushing onto it.
            this.TransitionToState(eventArgs.TransitionState, eventArgs.AdditionalParameter, sender is ILocatorViewModel);
        }

        private void OnStateCompleted(object sender, StateCompleteEventArgs result)
        {
            lock (this.synchronization)
            {
                if (this.CurrentState != null)
                {
                    var oldState = this.CurrentState;
                    // The finished state is detached before disposal so its handlers cannot fire
                    // into this manager afterwards.
                    this.ClearCurrentState();
                    oldState.ViewModel.Dispose();
                    oldState.Dispose();

                    // Saved before popping: with CurrentState null, the persisted list becomes
                    // exactly the remaining stack, whose top is about to become current again, and
                    // the finished state's stored values are removed.
                    this.UpdateApplicationStateCache();

                    // If we have cached states then we should take the last cached state and move back to that state
                    if (this.cachedStates.Any())
                    {
                        var savedState = this.cachedStates.Pop();
                        // The restored state keeps its earlier view model instance; LoadContext is
                        // not called again.
                        this.SetCurrentState(savedState);

                        // Pass on the child state results to the new CurrentState
                        // Internal check if developer updated the current state via State Changed event, allow them to propagate the state machine
                        this.CurrentState.OnChildStateComplete(result);

                        if (this.CurrentState != null && this.CurrentState == savedState && this.CurrentState.ViewModel != null)
                        {
                            if (this.locatorViewModel != null)
                            {
                                this.locatorViewModel.CurrentState = this.CurrentState;
                            }

                            this.uiNavigator.TransitionToState(this.CurrentState.ViewModel, this.CurrentState.Id);
                        }
                    }
                    else
                    {
                        // Reached when the completed state was at the bottom of the stack.
                        if (this.Finish != null)
                        {
                            this.Finish(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        private void OnPropertyChangedEvent(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Uses the current state's view model rather than the sender, which holds because only
            // the current view model stays subscribed.
            this.uiNavigator.RaisePropertyChanged(this.CurrentState.ViewModel, propertyChangedEventArgs.PropertyName);
        }

        /// <summary>
        /// Replays the saved list bottom first; each entry pushes the previous state and becomes
        /// current, with LoadContext told it comes from cache. For "A:,B:g" A becomes current, is
        /// then pushed, and B becomes current with context read from "gContext". An unknown state
        /// name throws TransitionException.
        /// </summary>
        private void LoadApplicationState(string applicationStates)
        {
            // Search:81817c7b-4ff5-435a-97a3-b2d863b5dde8
            var states = applicationStates.Split(new[] { ',' }, StringSplitOptions.None);
            foreach (var stateString in states)
            {
                var stateToken = stateString.Split(new[] { ':' }, StringSplitOptions.None);
                if (stateToken.Length != 2)
                {
                    // A malformed entry ends the replay, keeping the states already rebuilt.
                    break;
                }

                var state = this.GetStateForTransition(stateToken[0], null);

                if (!string.IsNullOrWhiteSpace(stateToken[1]))
                {
                    var context = this.persistenceProvider.GetValue(stateToken[1] + ContextKey);
                    if (!string.IsNullOrWhiteSpace(context))
                    {
                        state.Context = new StateContext(context);
                    }
                    // Read whenever an identifier exists, even if only a context was stored, so
                    // the key may come back null.
                    state.CallbackKey = this.persistenceProvider.GetValue(stateToken[1] + CallbackKey);
                }

                if (this.CurrentState != null)
                {
                    this.cachedStates.Push(this.CurrentState);
                }

                this.SetCurrentState(state);
                // The state's restored context is passed, not the caller's parameter.
                this.LoadViewModelForState(state, state.Context, true);

                if (this.CurrentState == state)
                {
                    if (this.locatorViewModel != null)
                    {
                        this.locatorViewModel.CurrentState = this.CurrentState;
                    }
                }
            }

            // Only the topmost restored state is shown; the persisted list is not rewritten during
            // the replay.
            this.uiNavigator.TransitionToState(this.CurrentState.ViewModel, this.CurrentState.Id);
        }

        /// <summary>
        /// Pushes the current state unless the menu triggered the change and the stack was reset to
        /// the root; then the current state is disposed with its view model.
        /// </summary>
        private void TransitionToState(string stateToTransition, StateContext additionalParameter, bool triggeredByLocator)
        {
            var state = this.GetStateForTransition(stateToTransition, additionalParameter);
            if (state == null)
            {
                throw new TransitionException("Could not create a State for transition");
            }

            // Cache the current State
            if (this.CurrentState != null)
            {
                // The current state is kept on the stack unless the locator reset applies; in that
                // case the stack is already unwound and the old state is discarded.
                if (!triggeredByLocator || !this.ResetStateCacheForLocator(state.Id))
                {
                    this.cachedStates.Push(this.CurrentState);
                }
                else
                {
                    var oldState = this.CurrentState;
                    this.ClearCurrentState();
                    oldState.ViewModel.Dispose();
                    oldState.Dispose();
                }
            }

            this.SetCurrentState(state);
            // LoadContext may itself raise StateChanged and start a nested transition, which
            // replaces CurrentState; the check below then skips the outer navigation.
            this.LoadViewModelForState(state, additionalParameter, false);
            // Saving comes after loading so that the stored list includes the new current state.
            this.UpdateApplicationStateCache();

            if (this.CurrentState == state)
            {
                if (this.locatorViewModel != null)
                {
                    this.locatorViewModel.CurrentState = this.CurrentState;
                }

                this.uiNavigator.TransitionToState(this.CurrentState.ViewModel, stateToTransition);
            }
        }

        /// <summary>
        /// For a non-Secondary menu state, when the stack holds any menu state, unwinds it to the
        /// Root; choosing Root itself also drops and disposes that Root entry so it becomes current
        /// without a duplicate.
        /// </summary>
        private bool ResetStateCacheForLocator(string state)
        {
            // If this state is a registered locator state and is not a Secondary State, then the cache need to be reset to root state if current state is a locator state
            if (this.locatorStateMap.ContainsKey(state) &&
                this.locatorStateMap[state].LocatorState != LocatorState.Secondary &&
                    this.cachedStates.Where(s => this.locatorStateMap.Keys.Contains(s.Id)).Count() > 0)
            {
                // Example: stack R(Root), X with current Y; picking menu state M pops and disposes
                // X, leaving R, and M becomes current above R. Picking R instead also pops R, so
                // the stack ends empty and a fresh R becomes current.
                this.ResetCachedStateToRoot();
                if (this.locatorStateMap[state].LocatorState == LocatorState.Root)
                {
                    var stateInstance = this.cachedStates.Pop();
                    stateInstance.ViewModel.Dispose();
                    stateInstance.Dispose();
                }

                return true;
            }

            return false;
        }

        private void ResetCachedStateToRoot()
        {
            // Pops and disposes everything above the Root entry and leaves Root on top. If no Root
            // is stacked it throws, and the entries popped before that are already disposed.
            while (this.cachedStates.Any())
            {
                var peekState = this.cachedStates.Peek().Id;
                if (this.locatorStateMap.ContainsKey(peekState) && this.locatorStateMap[peekState].LocatorState == LocatorState.Root)
                {
                    return;
                }

                var stateInstance = this.cachedStates.Pop();
                stateInstance.ViewModel.Dispose();
                stateInstance.Dispose();
            }

            throw new TransitionException("There exists no Root state.");
        }

        private void LoadViewModelForState(IState state, StateContext additionalParameter, bool loadFromCache)
        {
            // Ids reaching here passed GetStateForTransition, so the lookup finds them.
            var viewModelType = this.stateToViewModelMap[state.Id];
            try
            {
                // A resolved object that is not an IViewModel becomes null, and the next line then
                // fails inside the try.
                state.ViewModel = this.dependencyInjectionFactory.Resolve(viewModelType) as IViewModel;
                // Subscribing before LoadContext lets property changes raised while loading reach
                // the navigator.
                state.ViewModel.PropertyChanged += this.OnPropertyChangedEvent;
                state.ViewModel.LoadContext(additionalParameter, loadFromCache, this.appInfo);
            }
            catch (Exception exception)
            {
                // Any failure, including one from the view model's own LoadContext, is rethrown as
                // TransitionException with the original as inner exception.
                throw new TransitionException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Exception when creating View Model of type {0} for state {1}",
                    viewModelType.FullName,
                    state.Id), exception);
            }
        }

        private State GetStateForTransition(string stateToTransition, StateContext additionalParameter)
        {
            if (!this.stateToViewModelMap.ContainsKey(stateToTransition))
            {
                throw new TransitionException("No State found in any View Model for the given State name: " + stateToTransition);
            }

            // Each call builds a new State, so re-entering a name never reuses an earlier
            // instance.
            return new State { Id = stateToTransition, Context = additionalParameter };
        }

        /// <summary>
        /// Reads MapsToStateAttribute from each parameterized type to fill the state, locator and
        /// checkpoint lookups. It allows at most one Root, and requires exactly one when any
        /// locator state exists.
        /// </summary>
        private void LoadStateToViewModelMap()
        {
            string rootState = null;
            Type locatorType = null;
            foreach (var parameterizedType in this.parameterizedViewModels)
            {
                var stateAttribute = parameterizedType.GetTypeInfo().GetCustomAttribute<MapsToStateAttribute>();
                if (stateAttribute != null)
                {
                    // A second type mapped to the same state name makes Add throw
                    // ArgumentException.
                    this.stateToViewModelMap.Add(stateAttribute.MappedState, parameterizedType);
                    if (stateAttribute.LocatorState != LocatorState.None)
                    {
                        this.locatorStateMap.Add(stateAttribute.MappedState, stateAttribute);
                        if (stateAttribute.LocatorState == LocatorState.Root)
                        {
                            if (rootState != null)
                            {
                                throw new FrameworkException("Application cannot have more than one Root state.");
                            }

                            rootState = stateAttribute.MappedState;
                        }
                    }

                    if (stateAttribute.CacheCheckpoint)
                    {
                        this.checkpointStates.Add(stateAttribute.MappedState);
                    }
                }
                else if (parameterizedType.GetTypeInfo().ImplementedInterfaces.Contains(typeof(ILocatorViewModel)))
                {
                    locatorType = parameterizedType;
                }
            }

            // ViewModel implements ILocatorViewModel interface so instantiate it!
            if (locatorType != null)
            {
                // Menu states are passed ordered by LocatorOrderIndex, under the constructor
                // parameter name "locatorStates".
                var states = this.locatorStateMap.Values.OrderBy(s => s.LocatorOrderIndex).Select(l => l.MappedState);
                this.locatorViewModel = this.dependencyInjectionFactory.Resolve(locatorType, "locatorStates", states) as ILocatorViewModel;
            }

            if (this.locatorStateMap.Count > 0 && rootState == null)
            {
                throw new FrameworkException("Cannot create locator states without a root state");
            }
        }

        private void SetCurrentState(IState state)
        {
            // Clearing first detaches the previous state, so each state has at most one set of
            // handlers attached.
            this.ClearCurrentState();
            if (state != null)
            {
                this.CurrentState = state;
                this.appInfo.CurrentState = state.Id;
                this.CurrentState.StateChanged += this.OnStateChanged;
                this.CurrentState.StateCompleted += this.OnStateCompleted;

                // Only states that already have a view model (popped from the stack or restored)
                // are subscribed here; new states subscribe in LoadViewModelForState.
                if (this.CurrentState.ViewModel != null)
                {
                    this.CurrentState.ViewModel.PropertyChanged += this.OnPropertyChangedEvent;
                }
            }
        }

        private void ClearCurrentState()
        {
            // Only detaches handlers; callers that discard the state dispose it and its view model
            // themselves.
            if (this.CurrentState != null)
            {
                this.CurrentState.StateChanged -= this.OnStateChanged;
                this.CurrentState.StateCompleted -= this.OnStateCompleted;

                if (this.CurrentState.ViewModel != null)
                {
                    this.CurrentState.ViewModel.PropertyChanged -= this.OnPropertyChangedEvent;
                }

                this.CurrentState = null;
            }
        }

        /// <summary>
        /// Rewrites the persisted list from the stack plus the current state. It reuses the saved
        /// entries that still match from the bottom, drops the stored values of saved entries past
        /// that point, and serializes the rest. Example: saved "A:,B:g" with stack A and current B;
        /// after moving to C the stack is A, B and the result is "A:,B:g,C:" when C stores nothing.
        /// </summary>
        private void UpdateApplicationStateCache()
        {
            if (this.persistenceProvider == null)
            {
                return;
            }

            string applicationCache = this.persistenceProvider.GetValue(StateCacheKey);
            IList<string> stateCache = new List<string>();

            // A Stack enumerates top first, so reversing gives the bottom-first order of the saved
            // list.
            var cachedState = this.cachedStates.Reverse().ToList();

            string[] caches = null;
            if (!string.IsNullOrWhiteSpace(applicationCache))
            {
                caches = applicationCache.Split(new[] { ',' }, StringSplitOptions.None);
            }

            var containsCheckpoint = false;

            int index = 0;

            // Here we compare the saved state cache (main) with the cachedState (our current moving active state)
            for (index = 0; index < cachedState.Count; index++)
            {
                // Stops right after a checkpoint entry is kept, so states above it are not saved.
                if (containsCheckpoint)
                {
                    break;
                }

                if (caches == null || caches.Length <= index)
                {
                    break;
                }

                // An entry saved without an identifier has nowhere to keep a callback key set
                // later, so such a state is saved anew below.
                var cacheToken = caches[index].Split(new[] { ':' }, StringSplitOptions.None);
                if (cachedState[index].Id != cacheToken[0] || (string.IsNullOrWhiteSpace(cacheToken[1]) && !string.IsNullOrWhiteSpace(((State)cachedState[index]).CallbackKey)))
                {
                    break;
                }

                containsCheckpoint = this.checkpointStates.Contains(cachedState[index].Id);

                // If State.Id matches the saved cache entry and the state has any context or callback
                if (!string.IsNullOrWhiteSpace(cacheToken[1]) || !string.IsNullOrWhiteSpace(((State)cachedState[index]).CallbackKey))
                {
                    // Set the callback key for the saved state identifier
                    this.persistenceProvider.SetValue(cacheToken[1] + CallbackKey, ((State)cachedState[index]).CallbackKey);
                }

                // Reused verbatim so the context already stored under that identifier stays valid.
                stateCache.Add(caches[index]);
            }

            // The saved cache has more entries than the matching part, so remove the values of the remaining entries
            if (caches != null && caches.Length > index)
            {
                // Saved entries past the matched prefix no longer describe the stack, so their
                // stored context and callback values are removed.
                for (int i = index; i < caches.Length; i++)
                {
                    var splitted = caches[i].Split(new char[] { ':' }, StringSplitOptions.None);

                    this.persistenceProvider.RemoveValue(splitted[1] + ContextKey);
                    this.persistenceProvider.RemoveValue(splitted[1] + CallbackKey);
                }
            }

            // The remaining states get new identifiers, and the checkpoint rule still ends the
            // list.
            for (int i = index; i < cachedState.Count; i++)
            {
                if (containsCheckpoint)
                {
                    break;
                }

                containsCheckpoint = this.checkpointStates.Contains(cachedState[i].Id);

                // Add the state.
                stateCache.Add(this.AddSerializedContextToState((State)cachedState[i]));
            }

            // The current state is appended unless a checkpoint ended the list, the stack is
            // empty, or the top of the stack has the same id. With an empty stack the saved list
            // is empty, so the next Start enters initialState.
            if (!containsCheckpoint && this.CurrentState != null && cachedState.Count > 0 && cachedState.Last().Id != this.CurrentState.Id)
            {
                stateCache.Add(this.AddSerializedContextToState((State)this.CurrentState));
            }

            this.persistenceProvider.SetValue(StateCacheKey, string.Join(",", stateCache));
        }

        /// <summary>
        /// Stores the state's serializable context and callback key under a new identifier and
        /// returns the state's list entry; the format depends on state ids holding no comma or
        /// colon.
        /// </summary>
        private string AddSerializedContextToState(State state)
        {
            string context = null;
            var stateContext = state.Context;
            if (stateContext != null && stateContext.IsSerializable)
            {
                context = stateContext.GetSerializedContext();
            }

            // ID of the state to save the context key, so that during resume we know which state has its context loaded
            // Search:81817c7b-4ff5-435a-97a3-b2d863b5dde8
            string stateIdentifier = null;
            // An identifier is made only when something will be stored under it.
            if (context != null || !string.IsNullOrWhiteSpace(state.CallbackKey))
            {
                stateIdentifier = Guid.NewGuid().ToString();
            }

            // Set the context values
            // 81817c7b-4ff5-435a-97a3-b2d863b5dde8Context = "1:SearchText"
            if (context != null)
            {
                this.persistenceProvider.SetValue(stateIdentifier + ContextKey, context);
            }

            if (!string.IsNullOrWhiteSpace(state.CallbackKey))
            {
                this.persistenceProvider.SetValue(stateIdentifier + CallbackKey, state.CallbackKey);
            }

            // A null identifier concatenates as empty, giving entries such as "A:".
            return state.Id + ":" + stateIdentifier;
        }
    }
}
