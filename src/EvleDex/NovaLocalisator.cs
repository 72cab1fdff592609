using System;

namespace EvleDex
{
	/// <summary>
	/// Permet de localiser une application développée en EvleDex. Utilise le fichier Strings.resx pour indiquer les traductions.
	/// </summary>
	public class NovaLocalisator
	{
		static System.Resources.ResourceManager manager;
		
		/// <summary>
		/// Créateur statique.
		/// </summary>
		static NovaLocalisator()
		{
			manager=new System.Resources.ResourceManager("EvleDex.Strings",System.Reflection.Assembly.GetExecutingAssembly());
		}

		/// <summary>
		/// Obtient un texte localisé.
		/// </summary>
		/// <param name="key">La clé se référant à la chaîne localisé.</param>
		/// <returns></returns>
		public static string GetString(string key)
		{
			// Turns the literal backslash-n stored in the resources into real line breaks. A key
			// that is not found makes GetString return null, and Replace then throws.
			return manager.GetString(key).Replace("\\n","\n");
		}
	}
}
