namespace Core
{
    /// <summary>
    /// Base of the deployment-specific details attached to a DeploymentRegionDetails. The type
    /// tells which subclass an instance is.
    /// </summary>
    public abstract class CustomDetailsBase
    {
        public readonly CustomDetailsType type;

        protected CustomDetailsBase(CustomDetailsType type)
        {
            this.type = type;
        }
    }
}
