/*
 * Groups the status, communication and file-descriptor models handed in by the caller with a
 * collection of NodeModel entries that starts empty.
 */
using System.Collections.ObjectModel;
using TivaCUpdater.Communication;
using WpfHelper;


namespace TivaCUpdater.Model
{
    public class MainModel
    {
        public MainModel(StatusModel statusModel, CommModel commModel,
            FileFirmwareDescriptor fileFirmwareDescriptor)
        {
            this.StatusModel = statusModel;
            this.CommModel = commModel;
            this.FileFirmwareDescriptor = fileFirmwareDescriptor;

            this.Nodes = new ObservableCollection<NodeModel>();
        }

        public StatusModel StatusModel { get; }
        public CommModel CommModel { get; }
        public FileFirmwareDescriptor FileFirmwareDescriptor { get; }
        /// <summary>
        /// Has a public setter, so the collection can be replaced; holders of the old instance keep
        /// the old one.
        /// </summary>
        public ObservableCollection<NodeModel> Nodes { get; set; }   //Observable list of indiviual nodes
    }
}
