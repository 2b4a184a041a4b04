// Stand-in for the updater behind ServeToMeWindow.Sparkle, an update service that is not part of
// this project. It keeps the "check for updates" choice for the life of the Sparkle object and
// contacts no update server.
namespace NetSparkle
{
    public class Sparkle
    {
        readonly SparkleConfiguration configuration = new SparkleConfiguration();

        public SparkleConfiguration GetApplicationConfig()
        {
            return configuration;
        }
    }

    public class SparkleConfiguration
    {
        public bool CheckForUpdate { get; private set; } = true;

        public void SetCheckForUpdate(bool checkForUpdate)
        {
            CheckForUpdate = checkForUpdate;
        }
    }
}
