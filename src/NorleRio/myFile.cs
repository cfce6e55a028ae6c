/*
 * Wraps the static file calls so that any exception is swallowed. Exists returns false, Create
 * returns null, and Delete and Move return quietly, so callers learn of failure only from these
 * defaults. Move can also choose a free target name by adding a numeric suffix.
 */
using System;
using System.IO;

namespace NorleRio
{
    public static  class myFile
    {
        public static bool Exists(string Filename) { return Exists(Filename, false); }
        public static bool Exists(string Filename, bool showMsg)
        {
            bool rtn = false;
            try
            {
                rtn = File.Exists(Filename);
            }
            catch (Exception)
            {
            }
            return rtn;
        }
        public static void Delete(string Filename) { Delete(Filename, false); }
        public static void Delete(string Filename, bool showMsg)
        {
            try
            {
                File.Delete(Filename);
            }
            catch (Exception)
            {
            }
        }
        public static void Move(string fFilename, string tFilename) { Move(fFilename, tFilename, false); }
        /// <summary>
        /// With mkUnique set, a taken target "a.dat" becomes "a_1.dat", then "a_2.dat", and so on.
        /// The base name is captured once, so suffixes never stack into "a_1_2". The chosen name is
        /// returned even if the move then fails, so the caller cannot tell success from the return
        /// value alone.
        /// </summary>
        public static string Move(string fFilename, string tFilename, bool mkUnique)
        {
            //    Add 1, 2, 3 ... unique numbers to filename if exists
            if (mkUnique)
            {
                int i = 1;
                string fname = Path.GetFileNameWithoutExtension(tFilename);

                while (myFile.Exists(tFilename))
                    tFilename = Path.Combine(Path.GetDirectoryName(tFilename), fname + "_" + (i++).ToString()
                        + Path.GetExtension(tFilename));

            }
            try
            {
                File.Move(fFilename, tFilename);
            }
            catch (Exception)
            {
            }
            return tFilename;
        }
        /// <summary>
        /// Returns an open stream that the caller must close, or null if creation failed.
        /// </summary>
        public static System.IO.FileStream Create(string Filename)
        {
            System.IO.FileStream fs = null;
            try
            {
                fs = File.Create(Filename);
            }
            catch (Exception)
            {
            }
            return fs;
        }
    }
}
