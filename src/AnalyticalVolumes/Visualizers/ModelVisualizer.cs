namespace AnalyticalVolumes.Visualizers
{
    /// <summary>
    /// The visualizer of an analytical model, created by Model.Visualizer.
    /// </summary>
    public class ModelVisualizer
    {
        /// <summary>
        /// The only state is the model passed in.
        /// </summary>
        private readonly Model _model;

        public ModelVisualizer(Model model)
        {
            _model = model;
        }
    }
}
