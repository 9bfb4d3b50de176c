using  System;
using  System.Collections;



using  System.Reflection;


namespace  Serialization.Formatters {


	/// <summary>
	/// Flattens an object's serializable instance fields into one array and restores them in the
	/// same order. Both methods must walk types and filter fields identically, or values land in
	/// the wrong fields.
	/// </summary>
	public class CompactInspector  
	{

		/// <summary>
		/// Inspects a class and returns its non-temporary field values 
		/// including private, public and protected fields of the parents
		/// </summary>
		/// <param name="Class">The class to inspect</param>
		/// <returns>An array of all its relevant field values</returns>
		public Array  InspectClass(object  Class)
		{
			
			ArrayList a = new ArrayList();
			a.Clear();
			Type t = Class.GetType();
			
			// Stops before System.Object, so its fields are never read; the most derived type's
			// fields come first.
			while(t.BaseType != null)
			{
				// Getting all non-static,public/private/protected fields declared on this level.
				// When changing the scope of the object, it is recommended to change
				// the BindingAttributes as well
				BindingFlags bind = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				FieldInfo[] fi = t.GetFields(bind);

				// Add the Values of the fields
				for (int i=0;i<fi.Length;i++)
					// we can't compare IntPtrs, so watching out for pointers
					if (!fi[i].FieldType.IsPointer)
						// we don't want to include the fields marked with the NotSerializable Attribute
						if (fi[i].GetCustomAttributes(typeof(NotSerializable),false).Length == 0)
						{
							// Value types are boxed here, so the array holds copies while
							// reference fields share the same object.
							a.Add(fi[i].GetValue(Class));
						}

				// Next Parent:
				t = t.BaseType;
			}
			
			return  a.ToArray();
		}

		/// <summary>
		/// Summons a class with the same values as those passed in the funtion in the same order.
		/// WARNING: THIS MAY TAKE TIME
		/// </summary>
		/// <param name="Class">The class to summon</param>
		/// <param name="Values">The values to fill in by order. The method doesn't check if the values are okay!</param>
		public void SummonClass(object Class,Array Values)
		{
			// Any failure, including too few values or a type mismatch, is rethrown as a
			// SerializationException carrying only the inner message.
			try
			{
				// we'll need this variable to traverse the values.
				int rollingindex = 0;
				
				Type t = Class.GetType();

				while(t.BaseType != null)
				{

					BindingFlags bind = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
					FieldInfo[] fi = t.GetFields(bind);

					// Extra values past the last matched field are ignored without error.
					for (int i=0;i<fi.Length;i++)
						// we can't compare IntPtrs, so watching out for pointers
						if (!fi[i].FieldType.IsPointer)
							// we don't want to include the fields marked with the NotSerializable Attribute
							if (fi[i].GetCustomAttributes(typeof(NotSerializable),false).Length == 0)

								// set the field value
								fi[i].SetValue(Class,Values.GetValue(rollingindex++));
					
					
					// and once more for next FieldInfo 
					t = t.BaseType;
				}

			}
			catch(Exception e)
			{
				// throw a new exception
				throw new SerializationException("Error while summoning class with the Compact Inspector:" +e.Message);
			}
		}
	}
}
