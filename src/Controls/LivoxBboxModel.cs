/*
 * Mutable holder of six public double fields: cx, cy, cz, d, w and h.
 */
namespace OperationControl.Controls
{
    public class LivoxBboxModel
    {
        public double cx; public double cy; public double cz;
        public double d;  public double w;  public double h;
        public LivoxBboxModel() { }
    }
}
