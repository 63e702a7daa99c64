<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Jalrivo.Web.Test._Default" %>
<%@ Register Assembly="Jalrivo.Web.Controls" Namespace="Jalrivo.Web.Controls" TagPrefix="jalrivo" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>ImageCropper</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Repeater ID="testRepeater" runat="server" OnItemDataBound="TestRepeaterItemDataBound">
            <ItemTemplate>
                <div class="cropper">
                    <jalrivo:ImageCropper ID="crop" runat="server" CropEnabled="true" CroppedImageWidth="300" CroppedImageHeight="200"
                        MaintainAspectRatio="true" CaptureKeys="true" />
                    <asp:Button ID="cropButton" runat="server" Text="Crop" OnClick="CropClick" />
                    <asp:Button ID="undoButton" runat="server" Text="Undo" OnClick="UndoClick" />
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
