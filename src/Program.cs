/*
 * Checks a scheduler XML export, given as the first argument, for weight resources that are at
 * their limit while no running job holds them. The XPATH class reads the file twice. One pass
 * lists each resource of type W whose current value equals its maximum. The other lists each pair
 * of a job whose status contains "R" and a resource it expects. Program loads both lists into a
 * new SQLite file, keeps the full resources that no job uses, prints them, and exits with 23 if
 * there are any and 0 otherwise; bad arguments end with 99 or 24.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml.XPath;

namespace CtrlProblemPoidVtom
{
    class Program
    {
        /// <summary>
        /// code retour 0 : pas de souci
        /// code retour 23 : souci
        /// code retour 24 : fichier Entrée Vtom
        /// code retour 99  : pas d'arguments 
        /// </summary>
        static void Main(string[] args)
        {
            // With no argument the process ends here with code 99, so args[0] below always exists.
            if (args.Length == 0)
            {
                Console.WriteLine("Pas d'argument , Il faut un argument  , pour plus d'info CtrlProblemPoidVtom.exe /?");
                Environment.Exit(99);
            }
            // Only the first argument is read. "/?" and "-version" print text and exit 0, and
            // anything else is treated as a file path.
            switch (args[0])
            {
                case "/?":
                    Console.WriteLine("Code retour du programme \n\t");
                    Console.WriteLine("Code 0 : Pas de probléme detecté ");
                    Console.WriteLine("Code 23 : Probléme avec Le poids mentionné");
                    Console.WriteLine("Code 24 : Le fichier passé en argement n'existe pas ");
                    Console.WriteLine("Code 99 : Pas d'argument , Il faut un argument  , pour plus d'info CtrlProblemPoidVtom.exe /? \n\t");
                    Console.WriteLine("By Equipe Ordonnancement jdoe/asmith \n\t");
                    Environment.Exit(0);
                    break;

                case "-version":
                    Console.WriteLine(" version 1.0 \n\t");
                    Environment.Exit(0);
                    break;

                default:
                    // A missing file exits with 24 before any XML or SQLite work starts.
                    if (!File.Exists(args[0]))
                    {
                        Console.WriteLine("Code 24 : Le fichier passé en argement n'existe pas : " + args[0]);
                        Environment.Exit(24);
                    }
                    break;
            }

            // launchCTRL ends the process itself through Environment.Exit, so control does not
            // come back here once it finishes.
            Program controle = new Program();
            controle.launchCTRL(args[0]);

        }

        /// <summary>
        /// Runs the whole check for one export file and sets the exit code. The file is read, the
        /// lists are loaded into SQLite, the left join finds full resources that no job uses, and
        /// the result is reported.
        /// </summary>
        public void launchCTRL(string cheminXpath)
        {

            // CreateFile leaves an empty database file in the working directory, so the create
            // table statements below do not meet tables from an earlier run.
            SQLiteConnection.CreateFile("MaBaseDeDonneesCtrlProblemPoidVtom.sqlite");
            bool probleme = false;

            XPATH lecteurExport = new XPATH(cheminXpath);
            // Holds name, current and max for each W resource at its maximum, in that column
            // order.
            DataTable tableResultat = lecteurExport.SearchXPathNavigator1("/Domain/Resources/Resource", "name");
            // Holds one row per running job and expected resource, as name, status, resource.
            DataTable tableResultat2 = lecteurExport.SearchXPathNavigator2("/Domain/Environments/Environment/Applications/Application/Jobs/Job", "name");
            DataTable tableResultat3 = new DataTable();

            SQLiteConnection myconn = new SQLiteConnection("Data Source=MaBaseDeDonneesCtrlProblemPoidVtom.sqlite;Version=3;");
            myconn.Open();

            string creattable1 = "create table tableListePoids (nom text, valueCurent text , valueMax text )";
            string creattable2 = "create table tableListeJobAvecPoids (nom text, status text ,ressource text)";
            string creattable3 = "create table tableResultatQuery (nomJob text, status text ,ressource text)";
            SQLiteCommand com1 = new SQLiteCommand(creattable1, myconn);
            SQLiteCommand com2 = new SQLiteCommand(creattable2, myconn);
            SQLiteCommand com3 = new SQLiteCommand(creattable3, myconn);
            com1.ExecuteNonQuery();
            com2.ExecuteNonQuery();
            com3.ExecuteNonQuery();
            // When no W resource is at its maximum, this whole block is skipped and tableResultat3
            // stays empty, so the run reports no problem.
            if (tableResultat.Rows.Count != 0)
            {
                foreach (System.Data.DataRow rows in tableResultat.Rows)
                {
                    string inserttabletableListePoids = "insert into tableListePoids (nom, valueCurent ,valueMax) values (@nom, @valueCurent, @valueMax)";
                    SQLiteCommand com2_insert = new SQLiteCommand(inserttabletableListePoids, myconn);
                    // Columns are read by position, so the order of the columns built in
                    // SearchXPathNavigator1 must match name, current, max.
                    com2_insert.Parameters.AddWithValue("@nom", rows.ItemArray[0].ToString());
                    com2_insert.Parameters.AddWithValue("@valueCurent", rows.ItemArray[1].ToString());
                    com2_insert.Parameters.AddWithValue("@valueMax", rows.ItemArray[2].ToString());
                    com2_insert.ExecuteNonQuery();

                }

                foreach (System.Data.DataRow rows in tableResultat2.Rows)
                {

                    string inserttabletableListeJobAvecPoids = "insert into tableListeJobAvecPoids (nom, status ,ressource) values (@nom, @status, @ressource)";
                    SQLiteCommand com3_insert = new SQLiteCommand(inserttabletableListeJobAvecPoids, myconn);
                    // Same positional order as SearchXPathNavigator2 builds it: name, status,
                    // resource.
                    com3_insert.Parameters.AddWithValue("@nom", rows.ItemArray[0].ToString());
                    com3_insert.Parameters.AddWithValue("@status", rows.ItemArray[1].ToString());
                    com3_insert.Parameters.AddWithValue("@ressource", rows.ItemArray[2].ToString());
                    com3_insert.ExecuteNonQuery();

                }
                // A full resource with no job row naming it joins to a NULL JOB and is kept. If R1
                // and R2 are full and one job expects R2, only R1 comes back. A resource used by
                // two jobs gives two non-null rows and is dropped.
                string query = "select nom from (select t1.nom,t2.nom as JOB from tableListePoids t1 LEFT JOIN tableListeJobAvecPoids t2 ON t1.nom = t2.ressource) where JOB IS NULL";
                SQLiteCommand comResultQuery = new SQLiteCommand(query, myconn);
                SQLiteDataAdapter Resultat = new SQLiteDataAdapter(comResultQuery);
                Resultat.Fill(tableResultat3);

                myconn.Close();
            }

            // Each remaining row is a full resource without a running job, and any one of them
            // marks the run as a problem.
            if (tableResultat3.Rows.Count != 0)
            {

                foreach (System.Data.DataRow rows in tableResultat3.Rows)
                {

                    Console.WriteLine("Anomalie avec la Ressource  " + rows.ItemArray[0].ToString());
                    probleme = true;
                }

            }
            else
            {
                Console.WriteLine("Aucun Souci détecté avec les poids  ");
                probleme = false;
            }
            
            // Exit code 23 means at least one anomaly was printed above, and 0 means none.
            if(probleme)
            {
                Console.WriteLine("Code 23 : Probléme avec Le ou les  poids mentionné(s)  ");
                Environment.Exit(23);
            }
            else
            {
              
                Console.WriteLine("Code 0 : Pas de probléme detecté sur base du fichier " + cheminXpath);
                Environment.Exit(0);
            }
        }
    }
    /// <summary>
    /// Wraps the export file path. Each search method parses the file again from disk and returns
    /// its own DataTable.
    /// </summary>
    public class XPATH
    {
        public string XMLFilePath;

        public XPATH(string parametre)
        {
            this.XMLFilePath = parametre;
        }
        

        /// <summary>
        /// trouver les valeurs actuelle et max des W
        /// </summary>
        /// <param name="xPathString"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public DataTable SearchXPathNavigator1(string xPathString, string attribute)
        {
            // The document is loaded fresh on each call, so the two searches each read the whole
            // file once.
            var document = new XPathDocument(XMLFilePath);
            var navigator = document.CreateNavigator();
            DataTable tableResultQuery = new DataTable();

            tableResultQuery.Columns.Add("name", typeof(string));
            tableResultQuery.Columns.Add("valueCurrent", typeof(string));
            tableResultQuery.Columns.Add("valueMax", typeof(string));



            XPathExpression resourcePath = navigator.Compile(xPathString);
            XPathNodeIterator nodeIterator = navigator.Select(resourcePath);

            while (nodeIterator.MoveNext())
            {

                // Only resources with type attribute "W" are examined. Others never reach the
                // table.
                if (nodeIterator.Current.GetAttribute("type", "") == "W")
                {
                    char[] delimiterChars = { '>', '<' };

                    string[] arrayString = nodeIterator.Current.InnerXml.Split(delimiterChars);
                    // InnerXml is split on both '<' and '>', so index 2 is the text inside the
                    // first child element. For "<a>5</a>" the parts are "", "a", "5", "/a", "" and
                    // the value taken is "5". If the resource has no child element, the split
                    // yields one part and arrayString[2] throws.
                    string valueMax = arrayString[2];
                   

                    

                    // This is a plain string comparison, so "5" and "05" count as different and
                    // that resource is not treated as full.
                    if (nodeIterator.Current.GetAttribute("current", "") == valueMax)
                    {

                        // Values are added by position: name, current, then max. The caller also
                        // reads them by position, and the columns are named in that order.
                        tableResultQuery.Rows.Add(nodeIterator.Current.GetAttribute(attribute, ""), nodeIterator.Current.GetAttribute("current", ""), valueMax);

                    }
                }
            }

            return tableResultQuery;
        }


        /// <summary>
        /// rechercher tout les Jobs ayant un poids sur le Vtom
        /// Afficher le nomm du Job ,son status ainsi que le poids associé
        /// </summary>
        /// <param name="xPathString"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public DataTable SearchXPathNavigator2(string xPathString, string attribute)
        {
            // Builds one row per expected resource of each job whose status contains "R". A job
            // with three expected resources gives three rows.
            var document = new XPathDocument(XMLFilePath);
            var navigator = document.CreateNavigator();
            DataTable tableResultQuery = new DataTable();

            tableResultQuery.Columns.Add("name", typeof(string));
            tableResultQuery.Columns.Add("Status", typeof(string));
            tableResultQuery.Columns.Add("ressource", typeof(string));


            XPathExpression resourcePath = navigator.Compile(xPathString);
            XPathNodeIterator nodeIterator = navigator.Select(resourcePath);



            while (nodeIterator.MoveNext())
            {

                string attributName = nodeIterator.Current.GetAttribute("name", "");
                string Status = nodeIterator.Current.GetAttribute("status", "");

                // Matches any status text with an uppercase R anywhere in it. Jobs without it add
                // no rows.
                if (Status.Contains("R"))
                {
                    
                    // These two moves put the navigator on the first element under
                    // ExpectedResources, so the check below covers that first child and the loop
                    // after it covers its siblings.
                    nodeIterator.Current.MoveToChild("ExpectedResources", "");
                    nodeIterator.Current.MoveToFirstChild();


                    // GetAttribute returns an empty string when the attribute is absent, so
                    // children without a resource attribute add nothing.
                    if (nodeIterator.Current.GetAttribute("resource", "") != "")
                    {
                        string attributresource = nodeIterator.Current.GetAttribute("resource", "");
                        tableResultQuery.Rows.Add(attributName, Status, attributresource);

                    }
                 

                    // MoveToNext walks the remaining sibling resources until it returns false at
                    // the last one.
                    while (nodeIterator.Current.MoveToNext())
                    {

                        if (nodeIterator.Current.GetAttribute("resource", "") != "")
                        {
                            string attributresource = nodeIterator.Current.GetAttribute("resource", "");
                            tableResultQuery.Rows.Add(attributName, Status, attributresource);
                        }
                        


                    }

                }

            }
            return tableResultQuery;
        }

    }

}
