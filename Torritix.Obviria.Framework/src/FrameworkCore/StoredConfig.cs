namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// A configuration kept in one XML file of the data folder, read again when the folder changes.
    /// </summary>
    public sealed class StoredConfig<T> where T : class, new()
    {
        private readonly string _fileName;
        private T _value;
        private string _folder;
        private bool _loading;

        public StoredConfig(string fileName)
        {
            _fileName = fileName;
        }

        public T Value
        {
            get
            {
                lock (this)
                {
                    var folder = XmlStore.Folder;
                    if (_value == null || _folder != folder)
                    {
                        _loading = true;
                        try
                        {
                            _value = XmlStore.Load<T>(_fileName);
                            _folder = folder;
                        }
                        finally
                        {
                            _loading = false;
                        }
                    }

                    return _value;
                }
            }
        }

        /// <summary>
        /// Writes the loaded configuration back; setters call it, and it does nothing while loading.
        /// </summary>
        public void Save()
        {
            lock (this)
            {
                if (!_loading && _value != null)
                {
                    XmlStore.Save(_fileName, _value);
                }
            }
        }
    }
}
