// Stand-in for SharePoint: features and their receivers, as the timer stand-in activates them.
namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        private readonly object _parent;

        public SPFeature(object parent)
        {
            _parent = parent;
        }

        /// <summary>The web application, site or web the feature is activated on.</summary>
        public object Parent
        {
            get { return _parent; }
        }
    }

    public class SPFeatureReceiverProperties
    {
        private SPFeature _feature;

        public SPFeature Feature
        {
            get { return _feature; }
            set { _feature = value; }
        }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
