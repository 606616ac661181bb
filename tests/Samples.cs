namespace Samples
{
	public delegate void Notify();
	public delegate int Measure(string text);
	/// <summary>
	/// Tint must not appear in any output.
	/// </summary>
	public enum Tint { Red }

	public interface IShape
	{
		double Area();
		string Label { get; }
	}

	public abstract class Shape : IShape
	{
		/// <summary>
		/// The tests expect a default in place of this value.
		/// </summary>
		public const int Corners = 4;
		public static int Count;
		protected string label;
		/// <summary>
		/// hidden and Hidden are what -PublicMembers must drop.
		/// </summary>
		private int hidden = 1;

		static Shape()
		{
			Count = 0;
		}

		public abstract double Area();

		public string Label
		{
			get { return label; }
			set { label = value; }
		}

		/// <summary>
		/// A field-like event also declares a private Notify field with the same name.
		/// </summary>
		public event Notify Changed;

		internal int Hidden()
		{
			Changed();
			return hidden;
		}
	}

	public sealed class Square : Shape
	{
		double side;

		public Square(double side)
		{
			this.side = side;
		}

		public override double Area()
		{
			return side * side;
		}

		public double this[int index]
		{
			get { return side; }
		}

		public void Resize(ref double size, out bool changed)
		{
			changed = size != side;
		}

		/// <summary>
		/// This compiles to op_Addition, the name the tests expect.
		/// </summary>
		public static Square operator +(Square a, Square b)
		{
			return a;
		}
	}

	internal class Helper
	{
	}
}
