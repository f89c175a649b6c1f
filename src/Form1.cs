/*
 * Plain form whose constructor only runs the designer-generated setup code.
 */
using System.Windows.Forms;

namespace brinevo {
    public partial class Form1 : Form {
        public Form1() {
            InitializeComponent();
        }
    }
}
