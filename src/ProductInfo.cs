/*
 * Holds one product of a license key. Features starts empty so callers can add to it directly.
 * FeaturesCount is a stored value and is not computed from Features.
 */
using System.Collections.ObjectModel;

namespace WELBETOR.Activation {
    public class ProductInfo  {
        #region Properties

        //Number,Name,FeaturesCount
        public int Number {
            get; set;
        }

        public string Name {
            get; set;
        }

        public int FeaturesCount {
            get; set;
        }

        public ObservableCollection<FeatureInfo> Features {
            get; set;
        } = new ObservableCollection<FeatureInfo>();

        #endregion Properties
    }
}
