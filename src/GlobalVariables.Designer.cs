namespace SQLTempo
{
    internal class GlobalVariables
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public GlobalVariables()
        {
        }
    }
}
