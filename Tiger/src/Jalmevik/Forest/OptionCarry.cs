/*
 * Keeps an INI-style settings file in memory as a dictionary from section name to a
 * NameValueCollection of key/value pairs. The constructor stores the path and calls Load, which
 * parses the file. Setters and getters then work on the in-memory copy, and nothing reaches disk
 * until Save writes the whole dictionary back out. Load, Save and SetString lock on the instance,
 * while the getters read without locking. The "security" variants pass values through a reversible
 * byte XOR and a modified Base64 with a "b%" prefix before storing, and reverse it after reading.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Jalmevik.Forest
{
	/// <summary>
	/// 选项存储类
	/// </summary>
	public class OptionCarry
	{
		/// <summary>
		/// Maps each section name to its keys. The dictionary's default comparer makes section
		/// names case-sensitive, while the NameValueCollection created with its default constructor
		/// compares keys case-insensitively.
		/// </summary>
		private Dictionary<string,NameValueCollection> sections=new Dictionary<string, NameValueCollection>();
		/// <summary>
		/// Path read by Load and written by Save, either directly or through a .cnf copy.
		/// </summary>
		private string configfilename;

		/// <summary>
		/// 创建选项存储对像
		/// </summary>
		/// <param name="optionfilename">选项文件名</param>
		public OptionCarry( string optionfilename )
		{
			this.configfilename=optionfilename;
			this.Load( );
		}

		/// <summary>
		/// 返回所有的节名。
		/// </summary>
		public string[] Sections
		{
			get
			{
				// Copies the keys into a new array, so callers can change sections while iterating
				// the result.
				string[] ret=new string[sections.Count];
				sections.Keys.CopyTo( ret , 0 );
				return ret;
			}
		}

		/// <summary>
		/// 选项文件
		/// </summary>
		public static OptionCarry Default
		{
			get
			{
				// Each access builds a fresh instance and reloads the file: the application's full
				// path with its extension replaced by .ini, so C:\x\app.exe would become
				// C:\x\app.ini.
				string datafilename = System.IO.Path.ChangeExtension( NoName.ApplicationFullPath , ".ini" );
				OptionCarry op = new OptionCarry( datafilename );

				return op; ;
			}
		}

		/// <summary>
		/// 载入
		/// </summary>
		public void Load( )
		{
			lock( this )
			{
				// A missing file returns before Clear, so any sections already held are kept.
				if( !File.Exists( configfilename ) )
					return;
				this.sections.Clear( );
				// Reads with Encoding.Default, the same encoding Save uses when none is given.
				using( StreamReader sr=new StreamReader( configfilename , Encoding.Default ) )
				{
					string line;
					string section=String.Empty;
					while( (line=sr.ReadLine( ))!=null )
					{
						line=line.Trim( );
						// Blank lines and lines starting with '#' are skipped after trimming.
						if( line.Length==0 || line[0]=='#' )
							continue;

						int i;

						// A bracketed line opens a section. A repeated section name makes
						// Dictionary.Add throw, which ends the load with the earlier sections
						// already in memory.
						if( line[0]=='[' && line[line.Length-1]==']' )
						{
							section=line.Substring( 1 , line.Length-2 );
							NameValueCollection nvc=new NameValueCollection( );
							sections.Add( section , nvc );
						}
						else
						{
							// A key line before any section header stops parsing, and the sections
							// read so far stay loaded.
							if( section==string.Empty )
							{
								//格式无效
								break;
							}

							// A line without '=' also stops the load at that point.
							if( (i=line.IndexOf( '=' ))==-1 )
							{
								//格式无效
								break;
							}
							// Splits at the first '=', so the value may itself contain '='. For "a
							// = b=c" the key is "a" and the value is "b=c".
							string leftPart=line.Substring( 0 , i ).Trim( );
							string rightPart=line.Substring( i+1 ).Trim( );
							// Set replaces rather than appends, so a repeated key keeps its last
							// value.
							this.sections[section].Set( leftPart , rightPart );
						}
					}
				}
			}
		}

		/// <summary>
		/// 保存
		/// </summary>
		public void Save( )
		{
			// Uses Encoding.Default and does not write the protected file names listed below.
			this.Save( null );
		}

		/// <summary>
		/// 保存
		/// </summary>
		/// <param name="ec"></param>
		/// <param name="doit"></param>
		public void Save( Encoding ec , bool doit = false )
		{
			string newfilename = string.Empty;
			string fileContent = string.Empty;
            var fi = new FileInfo(this.configfilename);
            // Unless doit is true, a file whose lower-cased name is one of these returns without
            // writing anything.
            if (!doit)
			{
                switch( fi.Name.ToLower( ) )
				{
					case "tiger.ini":
                    case "puma.ini":
                    case "lion.ini":
					case "backup.ini":
					case "bankmis.ini":
                    case "eagle.ini":
                    case "snake.ini":
                        return;
				}
			}

			lock( this )
			{
				// Serialises every section as a "[name]" line followed by "key=value" lines, all
				// with CRLF endings.
				StringBuilder sb=new StringBuilder( );
				foreach( KeyValuePair<string , NameValueCollection> section in this.sections )
				{
					sb.Append( "[" ).Append( section.Key ).Append( "]\r\n" );
					foreach( string key in section.Value )
					{
						sb.Append( key ).Append( "=" ).Append( section.Value[key] ).Append( "\r\n" );
					}
				}

				newfilename = this.configfilename;
				// When the path ends with the module file name plus ".ini" (case-insensitive), the
				// text goes to a sibling .cnf file instead. For example, C:\x\foo.ini with module
				// foo writes C:\x\foo.cnf.
				if ( this.configfilename.ToLower().EndsWith( NoName.ModuleFileName.ToLower( ) + ".ini" ) )
					newfilename = Regex.Replace( this.configfilename , @"\.ini$" , ".cnf" , RegexOptions.IgnoreCase );
				try
				{
					// Errors from opening or writing the file are swallowed, so Save gives the
					// caller no sign of failure.
					using ( StreamWriter sw=new StreamWriter( newfilename , false , ec ?? Encoding.Default ) )
					{
						try
						{
							sw.Write( sb.ToString( ) );
						}
						catch
						{

						}
						finally
						{
							sw.Close( );
						}
					}
				}
				catch { }
				// In the .cnf case, the written file is read back after a short pause and copied
				// over the .ini only if it looks complete.
				if ( newfilename != this.configfilename )
				{
                    Thread.Sleep(80);
                    fileContent = File.ReadAllText(newfilename, Encoding.Default);
					// The check needs more than 20 characters once spaces are removed, plus a ']'
					// after the first character. A file holding only "[s]" and one "k=v" line is
					// about 10 characters, so it is not copied.
					if ( fileContent.Replace( " " , "" ).Trim( ).Length > 20 && fileContent.ToLower().IndexOf("]") > 0 )
					{
						try
						{
							File.Copy( newfilename , this.configfilename , true );
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// 设置一个字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <param name="value">值,如果为null则表示删除这个值。</param>
		public void SetString( string section , string name , string value )
		{
			lock( this )
			{
				if( !this.sections.ContainsKey( section ) )
				{
					this.sections.Add( section , new NameValueCollection( ) );
				}

				if( value!=null )
				{
					// Adds the key when it is absent and assigns it otherwise. Either way the key
					// ends up with exactly one value.
					if( this.sections[section][name]==null )
					{
						this.sections[section].Add( name , value );
					}
					else
					{
						this.sections[section][name]=value;
					}
				}
				else
				{
					// A null value deletes the key. A section left empty is removed so Save writes
					// no empty header, and this also undoes a section that was created just above
					// for a missing name.
					this.sections[section].Remove( name );
					//避免保存空节
					if( this.sections[section].Count==0 )
					{
						this.sections.Remove( section );
					}
				}
			}
		}

		/// <summary>
		/// 设置一个安全的字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <param name="value">值,如果为null则表示删除这个值。</param>
		public void SetSecurityString( string section , string name , string value )
		{
			// Null is passed through unencoded so that deletion still works.
			if( value==null )
			{
				this.SetString( section , name , null );
			}
			else
			{
				this.SetString( section , name , encodeString( value ) );
			}
		}

		/// <summary>
		/// 获取一个字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <returns>返回指定节名中对应键名的值, 如果没有相应的键名,则返回空字符串。</returns>
		public string GetString( string section , string name )
		{
			// A missing section or key gives an empty string, and a stored empty value is also
			// returned as empty.
			string ret=this.sections.ContainsKey( section ) && this.sections[section][name]!=null ? this.sections[section][name] : string.Empty;
			return ret;
		}

		/// <summary>
		/// 获取一个字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <param name="defval">无值时返回的内容</param>
		/// <returns></returns>
		public string GetString( string section , string name , string defval )
		{
			// Unlike the two-argument overload, a stored empty value also yields defval.
			string ret=this.sections.ContainsKey( section ) && this.sections[section][name]!=null && this.sections[section][name]!=string.Empty ? this.sections[section][name] : defval;
			return ret;
		}

		/// <summary>
		/// 获取一个安全的字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <returns>返回指定节名中对应键名的值, 如果没有相应的键名,则返回空字符串。</returns>
		public string GetSecurityString( string section , string name )
		{
			string data=this.GetString( section , name );
			// Empty values skip decoding. A non-empty value without the "b%" prefix makes
			// decodeString throw ArgumentException.
			if( string.IsNullOrEmpty( data ) ) return string.Empty;
			return decodeString( data );
		}

		/// <summary>
		/// 获取一个安全的字符串值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <param name="defval">无值时返回的内容</param>
		/// <returns>返回指定节名中对应键名的值, 如果没有相应的键名,则返回defval</returns>
		public string GetSecurityString( string section , string name , string defval )
		{
			string s=this.GetSecurityString( section , name );
			// A stored value that is absent or empty, or one that decodes to an empty string,
			// returns defval.
			if( s==string.Empty )
				return defval;
			else
				return s;
		}

		/// <summary>
		/// 获取一个整数值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <returns>返回指定节名中对应键名的值, 如果没有相应的键名或无法转换,则返回0。</returns>
		public int GetInt32( string section , string name )
		{
			int x=0;
			// Any parse failure, including an empty or missing value, leaves the result at 0.
			try { x=int.Parse( GetString( section , name ) ); }
			catch { }

			return x;
		}

		/// <summary>
		/// 获取一个整数值
		/// </summary>
		/// <param name="section">节名</param>
		/// <param name="name">键名</param>
		/// <param name="defval">无值时返回的内容</param>
		/// <returns>返回指定节名中对应键名的值, 如果没有相应的键名,则返回defval。</returns>
		public int GetInt32( string section , string name , int defval )
		{
			string s=this.GetString( section , name );
			// defval applies only when the value is missing or empty. A present but non-numeric
			// value such as "abc" still returns 0, not defval.
			if( string.IsNullOrEmpty( s ) ) return defval;
			return this.GetInt32( section , name );
		}

		/// <summary>
		/// 指定节名是否已经存在
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool HasSection( string name )
		{
			return this.sections.ContainsKey( name );
		}

		/// <summary>
		/// 获取项目名
		/// </summary>
		/// <param name="section"></param>
		/// <returns></returns>
		public string[] GetNames( string section )
		{
			// An unknown section gives an empty array rather than null.
			if( !this.HasSection( section ) ) return new string[0];
			return this.sections[section].AllKeys;
		}

		#region 安全字符串编码解码

		/// <summary>
		/// Takes the UTF-8 bytes, XORs each with 0xa5, Base64-encodes them, maps '+', '/' and '='
		/// to '*', '&amp;' and '-', and adds the "b%" prefix. The output therefore contains no '='.
		/// </summary>
		static string encodeString( string text )
		{
			byte[] buf=Encoding.UTF8.GetBytes( text );
			for( int i=0 ; i<buf.Length ; i++ ) buf[i]^=0xa5;

			return "b%"+Convert.ToBase64String( buf )
				.Replace( '+' , '*' )
				.Replace( '/' , '&' )
				.Replace( '=' , '-' );

		}
		/// <summary>
		/// Reverses encodeString: it checks the prefix, restores the three Base64 characters, XORs
		/// each byte with 0xa5 again (XOR undoes itself) and decodes UTF-8. Malformed Base64 throws
		/// FormatException.
		/// </summary>
		static string decodeString( string base64string )
		{
			if( !base64string.StartsWith( "b%" ) ) throw new ArgumentException( );
			byte[] buf=Convert.FromBase64String( base64string.Substring( 2 )
				.Replace( '-' , '=' )
				.Replace( '&' , '/' )
				.Replace( '*' , '+' ) );

			for( int i=0 ; i<buf.Length ; i++ ) buf[i]^=0xa5;
			return Encoding.UTF8.GetString( buf , 0 , buf.Length );
		}
		#endregion
	}
}
