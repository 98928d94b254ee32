namespace UniversalActivator.J2534
{
    /// <summary>
    /// One J2534 driver registered under MainViewModel.SUB_HIVE.
    /// </summary>
    public class LanteNoDriver
    {
        public string Name { get; set; }
        public string FunctionLibrary { get; set; }
    }
}
