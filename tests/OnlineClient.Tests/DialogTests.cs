using Newtonsoft.Json;
using NorvaVan.Dialog.Constants;
using NorvaVan.Dialog.Helpers;
using NorvaVan.Dialog.Model;
using NorvaVan.Dialog.Model.Inputs;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OnlineClient.Tests
{
    public class DialogTests
    {
        [Fact]
        public void DialogInfoFile_IsReadWithItsInputAndTheAnswerWrittenToTheOutputFolder()
        {
            string dialogId = Guid.NewGuid().ToString("N");
            var input = new CustomMessageBoxInput
            {
                MessageType = MessageTypeEnum.Warning,
                Message = new List<MessageDetail> { new MessageDetail { Message = "Restart now?", IsBold = true } },
                DialogButtons = new List<ButtonDetail> { new ButtonDetail { Name = "Restart", IsDestructive = true } },
                TopHeader = "Updates"
            };
            string infoFile = Path.Combine(GenericHelper.GetCommonApplicationDataDirectory(), dialogId + ".txt");
            DirectoryHelper.CreateFileAndWriteContent(infoFile, JsonConvert.SerializeObject(new DialogInfo
            {
                DialogType = DialogTypeEnum.TestkiosCard,
                TimeoutInSeconds = 30,
                InputData = JsonConvert.SerializeObject(input)
            }));

            DialogInfo info = DirectoryHelper.ReadJson<DialogInfo>(infoFile);
            DirectoryHelper.DeleteFile(infoFile);

            Assert.False(File.Exists(infoFile));
            Assert.Equal((DialogTypeEnum.TestkiosCard, (ushort)30), (info.DialogType, info.TimeoutInSeconds));
            CustomMessageBoxInput read = info.InputData.JsonDeserializeObject<CustomMessageBoxInput>();
            Assert.Equal(MessageTypeEnum.Warning, read.MessageType);
            Assert.True(read.Message[0].IsBold);
            Assert.True(read.DialogButtons[0].IsDestructive);

            string outputFile = Path.Combine(GenericHelper.GetDialogOutputFolder(), dialogId + ".txt");
            DirectoryHelper.CreateFileAndWriteContent(outputFile, JsonConvert.SerializeObject(new DialogOutput
            {
                ClickedButton = GenericConstants.OSUPGRADE_INSTALL_LATER,
                OutputData = new ResultOutput<bool>(true)
            }));
            var output = DirectoryHelper.ReadJson<DialogOutput>(outputFile);
            Assert.Equal(GenericConstants.OSUPGRADE_INSTALL_LATER, output.ClickedButton);
            Assert.True((bool)((Newtonsoft.Json.Linq.JObject)output.OutputData)["Result"]);
            File.Delete(outputFile);
        }

        [Fact]
        public void DynamicInput_IsReadAsTheViewmodelsReadIt_AndAnUnreadableFileGivesNoDialog()
        {
            dynamic policy = GenericHelper.JsonDeserializeObject<dynamic>("{\"PinLength\": 6, \"CanDeferUpgrade\": true, \"Title\": \"T\"}");
            Assert.Equal(6, Convert.ToInt32(policy.PinLength));
            Assert.True(Convert.ToBoolean(policy.CanDeferUpgrade));
            Assert.Equal("T", Convert.ToString(policy.Title));

            string broken = Path.GetTempFileName();
            File.WriteAllText(broken, "{ not json");
            Assert.Null(DirectoryHelper.ReadJson<DialogInfo>(broken));
            Assert.Null(DirectoryHelper.ReadJson<DialogInfo>(broken + ".missing"));
            File.Delete(broken);
        }
    }
}
