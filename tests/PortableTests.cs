/*
 * Checks the portable framework pieces against in-memory helpers: that the cryptography provider's
 * output depends on the farm key, how the state manager moves through states and hands results
 * back, how the dependency-injection factory resolves, and how localized strings are looked up.
 * Each test builds its own MemoryPersistence, so stored values never carry from one test to
 * another. The state-manager test drives view models only by raising their StateChanged and
 * StateCompleted events. It reads the outcome from RecordingNavigator and from flags the view
 * models set on themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using QuasaBex.WorkTasks.DependencyInjection;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Core;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.SecurityProvider.Droid;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    // The farm key is process-wide, so these run apart from the other tests.
    [Collection(StartTests.Collection)]
    public class PortableTests
    {
        [Fact]
        public void CryptographyProviderRoundTripsWithTheFarmKeyAndTheCode()
        {
            // Both providers in this test use this one persistence, which is how the second
            // provider below can decrypt what the first one wrote.
            var persistence = new MemoryPersistence();
            var provider = new CryptographyProvider(persistence);
            // The farm key is wrapped with an empty code before it is written.
            // TestCryptography.ReadFarmKey in SecurityServiceTests unwraps the key in the same
            // form.
            provider.WriteEncryptedFarmKey(provider.EncryptKey(string.Empty, "farm-key-1"));

            var cipher = provider.EncryptData("Work item 42");
            Assert.NotEqual("Work item 42", cipher);
            // A new provider over the same persistence decrypts the cipher, so the round trip does
            // not rely on state kept inside the first provider instance.
            Assert.Equal("Work item 42", new CryptographyProvider(persistence).DecryptData(cipher));
            // The key round trip uses the same code on both sides.
            Assert.Equal("secret", provider.DecryptKey("code", provider.EncryptKey("code", "secret")));
            persistence.SetValue("WorkTasks_ProductVersion", "7.1");
            Assert.Equal("alice", provider.DecryptSecuredValue(provider.EncryptSecuredValue("alice")));

            // Another farm key cannot read what the first one wrote.
            provider.WriteEncryptedFarmKey(provider.EncryptKey(string.Empty, "farm-key-2"));
            // With the wrong farm key, decryption may return other text or throw. Record.Exception
            // catches either outcome. The next line accepts only no exception, which means
            // NotEqual passed, or a CryptographicException. A failed NotEqual is caught too and
            // makes that check fail.
            var failure = Record.Exception(() => Assert.NotEqual("Work item 42", provider.DecryptData(cipher)));
            Assert.True(failure == null || failure is CryptographicException);
        }

        [Fact]
        public void StateManagerHandsTheChildResultToItsParentAndFinishes()
        {
            var navigator = new RecordingNavigator();
            var persistence = new MemoryPersistence();
            using (var factory = new DependencyInjectionFactory())
            {
                // The manager maps state names such as "PARENT" to these types through their
                // MapsToState attributes.
                var stateManager = new StateManager(persistence, new List<Type> { typeof(ParentViewModel), typeof(ChildViewModel) }, factory);
                var finished = false;
                stateManager.Finish += (sender, args) => finished = true;

                // The navigator's Current becomes the view model the manager created for the start
                // state.
                stateManager.Start(navigator, "PARENT");
                var parent = (ParentViewModel)navigator.Current;
                // Open raises StateChanged with the callback key "OnChildDone", and the manager
                // later passes that key back to the parent's ChildCompleted.
                parent.Open("CHILD");
                Assert.Equal(new[] { "PARENT", "CHILD" }, navigator.States);
                // Opening a child leaves a history under "StateCache" in persistence. The resume
                // checks below start new managers over that stored history.
                Assert.NotNull(persistence.GetValue("StateCache"));

                ((ChildViewModel)navigator.Current).Complete("picked");
                // The manager returns to the same parent instance. ChildCompleted then builds
                // "OnChildDone" + ":" + "picked" = "OnChildDone:picked".
                Assert.Same(parent, navigator.Current);
                Assert.Equal("OnChildDone:picked", parent.ChildResult);

                // Completing the only remaining state raises Finish.
                parent.Complete(null);
                Assert.True(finished);

                // A resumed history keeps a context holding colons and the callback key of a state
                // saved before it opened a child.
                var types = new List<Type> { typeof(ParentViewModel), typeof(ChildViewModel), typeof(CheckpointViewModel) };
                // New persistence and a new navigator, so the resume below sees only this history:
                // PARENT, CHILD, then PARENT with context "10:30".
                persistence = new MemoryPersistence();
                navigator = new RecordingNavigator();
                new StateManager(persistence, types, factory).Start(navigator, "PARENT");
                ((SmallViewModel)navigator.Current).Open("CHILD");
                ((SmallViewModel)navigator.Current).Open("PARENT", "10:30");
                var resumed = new RecordingNavigator();
                // The second manager is asked for PARENT but resumes the stored history, so
                // Current is the last state that was opened, with its whole context, colon
                // included.
                new StateManager(persistence, types, factory).Start(resumed, "PARENT");
                Assert.Equal("10:30", ((SmallViewModel)resumed.Current).Context);
                ((SmallViewModel)resumed.Current).Complete("picked");
                // Completing the resumed top state returns to the restored CHILD. CHILD receives
                // the callback key saved with it in the history.
                Assert.Equal("OnChildDone:picked", ((SmallViewModel)resumed.Current).ChildResult);

                // The saved history ends with the checkpoint itself.
                persistence = new MemoryPersistence();
                navigator = new RecordingNavigator();
                // CHECKPOINT's mapping passes true as an extra MapsToState argument. After CHILD
                // is opened from it, the resumed history holds only CHECKPOINT.
                new StateManager(persistence, types, factory).Start(navigator, "CHECKPOINT");
                ((SmallViewModel)navigator.Current).Open("CHILD");
                resumed = new RecordingNavigator();
                new StateManager(persistence, types, factory).Start(resumed, "PARENT");
                Assert.Equal(new[] { "CHECKPOINT" }, resumed.States);

                // Choosing the root in the menu disposes the stacked root and the state it leaves.
                navigator = new RecordingNavigator();
                // HUB is mapped as the root locator state with index 0, PAGE as a primary one with
                // index 1, and MenuViewModel implements ILocatorViewModel.
                new StateManager(new MemoryPersistence(), new List<Type> { typeof(HubViewModel), typeof(PageViewModel), typeof(MenuViewModel) }, factory).Start(navigator, "HUB");
                var hub = (SmallViewModel)navigator.Current;
                hub.Open("PAGE");
                var page = (SmallViewModel)navigator.Current;
                // Passing a MenuViewModel as the sender makes the change come from the locator
                // menu, not from the page itself.
                page.Open("HUB", null, new MenuViewModel(null));
                Assert.True(hub.Disposed && page.Disposed);
            }
        }

        [Fact]
        public void DependencyInjectionFactoryResolvesByTypeWhatItRegistered()
        {
            using (var factory = new DependencyInjectionFactory())
            {
                factory.Register<IPersistenceProvider, MemoryPersistence>(true);
                // When the type is registered with true, the generic Resolve and the Type-based
                // Resolve return the very same instance.
                Assert.Same(factory.Resolve<IPersistenceProvider>(), factory.Resolve(typeof(IPersistenceProvider)));
            }
        }

        [Fact]
        public void LocalizedStringsComeFromTheResources()
        {
            Assert.Equal("Drafts", LocalizationManager.GetLocalizedString("AppSettings_Drafts"));
            // An unknown key gives an empty string, not null and not the key itself.
            Assert.Equal(string.Empty, LocalizationManager.GetLocalizedString("No_Such_Label"));
        }

        /// <summary>
        /// Records every state name in the order it is shown and keeps the last view model handed
        /// over. The tests use this to reach the view models the manager created.
        /// </summary>
        private sealed class RecordingNavigator : IUINavigator
        {
            public List<string> States { get; } = new List<string>();

            public IViewModel Current { get; private set; }

            public void SetLocator(IViewModel locatorViewModel)
            {
            }

            public void TransitionToState(IViewModel viewModel, string state)
            {
                this.Current = viewModel;
                this.States.Add(state);
            }

            public void RaisePropertyChanged(IViewModel viewModel, string propertyName)
            {
            }
        }

        /// <summary>
        /// Base of every test view model. Open and Complete raise the events the manager listens
        /// to. LoadContext keeps the context's value, ChildCompleted records the callback key and
        /// result, and Dispose only sets a flag that tests can assert.
        /// </summary>
        public abstract class SmallViewModel : IViewModel
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public event EventHandler<StateChangeEventArgs> StateChanged;

            public event EventHandler<StateCompleteEventArgs> StateCompleted;

            public Guid Id { get; } = Guid.NewGuid();

            public string ChildResult { get; private set; }

            public object Context { get; private set; }

            public bool Disposed { get; private set; }

            /// <summary>
            /// The sender defaults to this view model and the callback key is always "OnChildDone".
            /// A null context is passed as no StateContext at all.
            /// </summary>
            public void Open(string state, object context = null, object sender = null) => this.StateChanged?.Invoke(sender ?? this, new StateChangeEventArgs(state, "OnChildDone", context == null ? null : new StateContext(context)));

            public void Complete(object result) => this.StateCompleted?.Invoke(this, new StateCompleteEventArgs(result));

            public void LoadContext(StateContext context, bool loadFromCache, ApplicationStateInfo appInfo)
            {
                this.Context = context?.Context;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Loaded"));
            }

            public void Reload()
            {
            }

            public void ChildCompleted(string callbackKey, object result) => this.ChildResult = callbackKey + ":" + result;

            public void Dispose() => this.Disposed = true;
        }

        [MapsToState("PARENT")]
        public sealed class ParentViewModel : SmallViewModel
        {
        }

        [MapsToState("CHILD")]
        public sealed class ChildViewModel : SmallViewModel
        {
        }

        [MapsToState("CHECKPOINT", true)]
        public sealed class CheckpointViewModel : SmallViewModel
        {
        }

        /// <summary>
        /// LocatorState values and order indexes put HUB and PAGE among the locator states, with
        /// HUB as the root.
        /// </summary>
        [MapsToState("HUB", LocatorState.Root, 0)]
        public sealed class HubViewModel : SmallViewModel
        {
        }

        [MapsToState("PAGE", LocatorState.Primary, 1)]
        public sealed class PageViewModel : SmallViewModel
        {
        }

        public sealed class MenuViewModel : SmallViewModel, ILocatorViewModel
        {
            /// <summary>
            /// The locator states passed in are ignored.
            /// </summary>
            public MenuViewModel(IEnumerable<string> locatorStates)
            {
            }

            public IState CurrentState { get; set; }

            public void AddLocator(string stateName, int locatorOrderIndex)
            {
            }
        }
    }
}
