namespace TelriDex
{
    /// <summary>Mode de connexion vers l'appareil.</summary>
    public enum IosLinkMode
    {
        /// <summary>Cable USB.</summary>
        Usb,
        /// <summary>Meme reseau Wi-Fi.</summary>
        Wifi,
        /// <summary>Bluetooth.</summary>
        Bluetooth
    }

    /// <summary>Details d'un appareil iOS detecte en USB, Wi-Fi ou Bluetooth.</summary>
    internal sealed class IosDeviceInfo
    {
        /// <summary>Identifiant de l'appareil.</summary>
        public string Udid;
        /// <summary>Nom convivial.</summary>
        public string Name;
        /// <summary>Modele materiel.</summary>
        public string ProductType;
        /// <summary>Version iOS.</summary>
        public string ProductVersion;
        /// <summary>Transport actif.</summary>
        public IosLinkMode Mode;
        /// <summary>Detail optionnel.</summary>
        public string Detail;
        /// <summary>Appareil pret pour synchronisation.</summary>
        public bool Ready;
    }
}
