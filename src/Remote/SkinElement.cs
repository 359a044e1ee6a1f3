using System;
using System.Drawing;

namespace Remote
{
	// - Public classes --------------------------------------------------------
	public class SkinElement
	{
		// - Public methods --------------------------------------------------------
		/* Creates standard skin element. This constructor will throw an
		 * exception if the element is undefined.
		 *
		 * Throws Exception - if the element is not valid
		 *
		 * Parameters:
		 *  - name - element name string, defined in ElementType
		 *  - bounds - the bounds of the element image
		 */
		public SkinElement(String name, Rectangle bounds)
			: this(name, null, bounds)
		{
		}
		
		/// <summary>
		/// Name is parsed to an ElementType. A name that matches no member throws here rather than
		/// producing an UNDEFINED element.
		/// </summary>
		public SkinElement(String name, String function, Rectangle bounds)
		{
			init(name, function, bounds);
			if (etype == ElementType.UNDEFINED)
				throw new Exception("unsupported element '" + name + "'");
		}
		
		/// <summary>
		/// Accepts any name: the type is forced to CUSTOM after init, so an unknown name does not
		/// throw.
		/// </summary>
		public SkinElement(String name, String function, int code, Rectangle bounds)
		{
			init(name, function, bounds);
			customCode = code;
			etype = ElementType.CUSTOM;
		}
		
		/// <summary>
		/// Used by Clone to copy the type directly, without parsing the name through the Name
		/// setter.
		/// </summary>
		private SkinElement(String name, ElementType etype, FunctionType ftype, 
						Rectangle bounds)
		{
			this.name = name;
			this.etype = etype;
			this.ftype = ftype;
			this.bounds = bounds;
		}
		
		private void init(String name, String function, Rectangle bounds)
		{
			this.Name   = name;
			this.Bounds = bounds;
			
			this.ftype = FunctionType.UNDEFINED;
			if (function != null)
			{
				// The parse is case-sensitive (ignoreCase is false). With a null function the
				// element keeps FunctionType.UNDEFINED.
				object obj = System.Enum.Parse(typeof(FunctionType), function, false);
				if (obj == null)
					throw new Exception("unsupported function '" + function + "'");
				else
					ftype = (FunctionType)obj;
			}
		}
		
		public String Name
		{
			get { return name; }
			set
			{
				name = value;
				try
				{
					// Case-sensitive parse. Any failure yields UNDEFINED instead of an exception,
					// so the Name setter itself never throws.
					etype = (ElementType)System.Enum.Parse(typeof(ElementType),
						value, false);
				}
				catch (Exception)
				{
					etype = ElementType.UNDEFINED;
				}
			}
		}
		
		public ElementType Type
		{
			get { return etype; }
		}
		
		public FunctionType Function
		{
			get { return ftype; }
		}
		
		/* If the ElementType is CUSTOM, then the custom code is returned.
		 *
		 * Return:
		 *  - custom code (int)
		 */
		public int CustomCode
		{
			get { return customCode; }
		}

		public Rectangle Bounds
		{
			get { return bounds; }
			set { bounds = value; }
		}
		
		public Object Clone()
		{
			// Rectangle is a struct, so the clone's bounds are an independent copy.
			SkinElement e = new SkinElement(name, etype, ftype, bounds);
			e.customCode = customCode;
			return e;
		}
		
		// - Private fields --------------------------------------------------------
		private String       name;
		private ElementType  etype;
		private FunctionType ftype;
		private int          customCode;
		private Rectangle    bounds;
	}
}
