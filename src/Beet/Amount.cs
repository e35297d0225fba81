/*
 * Holds a double with a unit and a Scale (none, K, M or G) used to print it with a prefix. Rescale
 * sets Scale from the size of Value, and ScaledValue, ScaledUnit and ToString all read it.
 */
namespace Beet
{
    public class Scale
    {
        public readonly string Prefix;
        public readonly long Value;
        public Scale(long value, string prefix)
        {
            Prefix = prefix;
            Value = value;
        }
    }

    public class Amount
    {
        public static Scale None = new Scale(1, "");
        public static Scale K = new Scale(1000, "K");
        /// <summary>
        /// Static initializers run in textual order, so K must come before Meg and Meg before Gig,
        /// or the product reads a null field.
        /// </summary>
        public static Scale Meg = new Scale(K.Value * 1000, "M");
        public static Scale Gig = new Scale(Meg.Value * 1000, "G");

        public double Value { get; set; }
        public string Unit { get; set; }

        public Scale Scale { get; set; }

        public double ScaledValue
        {
            get { return Value / Scale.Value; }
        }

        public string ScaledUnit
        {
            get { return Scale.Prefix + Unit; }
        }

        public Amount(string unit)
        {
            this.Value = 0;
            this.Unit = unit;
            this.Scale = Amount.None;
        }

        public Amount(double value, string unit)
        {
            this.Value = value;
            this.Unit = unit;
            this.Scale = Amount.None;
        }

        /// <summary>
        /// Picks the smallest scale that keeps |Value| under 10^maxDigits of that scale. For
        /// maxDigits 3 and Value 12345, q is 1000, and 12345 falls below 1,000,000, so K is chosen
        /// and ToString gives "12 KB" for unit "B". Anything past the M band gets Gig.
        /// </summary>
        public void Rescale(long maxDigits)
        {
            var q = System.Math.Pow(10, maxDigits);
            var v = System.Math.Abs(Value);

            if (v < q)
                Scale = None;
            else if (v < q * K.Value)
                Scale = K;
            else if (v < q * Meg.Value)
                Scale = Meg;
            else
                Scale = Gig;
        }

        override public string ToString()
        {
            return ScaledValue.ToString("N0") + " " + ScaledUnit;
        }
    }
}
