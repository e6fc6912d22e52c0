using Photon.Deterministic;
using Quantum;

namespace Quantum
{
    /// <summary>
    /// Sample container class as used in the <see cref="ReplayFileViewer"/>.
    /// </summary>
    public class SessionContainer
    {
        public DeterministicSession session;
        public InputProvider provider;
        public IDeterministicGame game;
        public ReplayFile replayFile;
        public DatabaseFile databaseFile;

        public DeterministicSessionConfig config => replayFile.DeterministicConfig;
        public RuntimeConfig runtimeConfig => replayFile.RuntimeConfig;

        /// <summary>
        /// This flag is static and shared by every container, so the logger, DB and Layers are set
        /// up once per process.
        /// </summary>
        public static bool _loadedAllStatics = false;
        public static object _lock = new object();

        public void Start()
        {
            // This statement pattern does a once-only lock
            lock (_lock) {
                if (_loadedAllStatics == false) {
                    // Loads the logger using standard out as output
                    Log.InitForConsole();

                    // Disable native code usage for Quantum.
                    Native.Impl = Native.NativeImpl.CSharp;

                    // Initialize the database with the asset collection. It is necessary
                    // to add 'null' to the front of the database array to emulate the 0 being null.
                    var db = databaseFile.Database.AddAtStart(null);
                    DB.Init(db);
                }
            }

            // Load the config asset. It fails if the wrong asset is passed.
            var simulationConfig = runtimeConfig.SimulationConfig.Instance;

            // This statement pattern does a once-only lock
            lock (_lock) {
                if (_loadedAllStatics == false) {
                    // Initialize static class Layers.
                    Layer[] layers = simulationConfig.Physics.Layers;
                    Layers.Init(layers, simulationConfig.Physics.LayerMatrix);
                    // The flag is set only here. If loading the config throws, the next Start runs
                    // the DB setup again.
                    _loadedAllStatics = true;
                }
            }

            game = new global::QuantumGame(new Quantum.QuantumGameCallbacks());

            provider = new InputProvider(config.PlayerCount);
            // Replay mode, with the provider supplying every player's input.
            session = new DeterministicSession(DeterministicGameMode.Replay, RuntimeConfig.ToByteArray(runtimeConfig), config, game, null, provider);
            // Joins with all config.PlayerCount players as local players.
            session.Join("server", config.PlayerCount, 0);
        }

        public void Service(double? dt = null)
        {
            session.Update(dt);
        }

        public void Destroy()
        {
            // The null check lets Destroy run again after the session has been cleared.
            if (session != null)
                session.Destroy();
            session = null;
        }
    }
}
