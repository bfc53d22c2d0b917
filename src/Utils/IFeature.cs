namespace APSCommon.Utils
{
    /// <summary>
    /// Represents a driver's feature. A driver usually consists of different sub-components 
    /// that can be initialized independently. This interface exposes the methods 
    /// needed in order to work with this kind of sub-components.
    /// </summary>
    internal interface IFeature
    {
        /// <summary>
        /// Determines whether this instance is initialized.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is initialized; otherwise, <c>false</c>.
        /// </returns>
        bool IsInitialized();

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Closes the interface.
        /// </summary>
        void CloseInterface();
    }
}
