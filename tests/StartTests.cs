/*
 * Checks what the agent leaves after start-up, its daily log and LunConfig.xml, and how it answers
 * single control codes. The cases are an unknown code, a task creation, a delete that sends no
 * reply, and a request while the log path is blocked. Each test opens its own AgentClient.
 */
using System;
using System.IO;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    [Collection("agent")]
    public unsafe class StartTests
    {
        [Fact]
        public void StartWritesLogAndLunConfigAndListens()
        {
            // The log file is named by today's date, so the test expects start-up to have run on
            // the same day.
            string log = File.ReadAllText(Agent.Dir + "LOG/log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("HVB Server Is Listening.", log);
            Assert.Contains("IP: 127.0.0.1, Port: 9000", log);
            Assert.Contains("<writelun>NOTCONFIG</writelun>", File.ReadAllText(Agent.Dir + "LunConfig.xml"));
        }

        [Fact]
        public void AgentAnswersWhileItsLogCannotBeWritten()
        {
            string log = Agent.Dir + "LOG/log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // The day's log is moved aside and a directory takes its path, so the agent cannot
            // open it as a file.
            File.Move(log, log + ".saved");
            // The agent may log the end of a session at any time; a log file it makes gives way.
            while (!Directory.Exists(log))
            {
                try { Directory.CreateDirectory(log); }
                catch (IOException) { File.Delete(log); }
            }
            try
            {
                using (AgentClient client = new AgentClient())
                    Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_CREATE_TASK, new FsVmCreateTaskRequest())).ack_code);
            }
            finally
            {
                // The directory goes first so the saved log can be moved back. If the agent has
                // made a new file at the path meanwhile, Move throws, that file is deleted and the
                // move is retried.
                Directory.Delete(log);
                while (File.Exists(log + ".saved"))
                {
                    try { File.Move(log + ".saved", log); }
                    catch (IOException) { File.Delete(log); }
                }
            }
        }

        [Fact]
        public void CreateTaskAnswersNewTaskGuid()
        {
            using (AgentClient client = new AgentClient())
            {
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_CREATE_TASK, new FsVmCreateTaskRequest());
                Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
                FsVmCreateTaskResponse response = AgentClient.Body<FsVmCreateTaskResponse>(reply);
                // task_uuid is a 40-byte field. Guid.Parse throws unless it holds a well-formed
                // GUID, and the result must also differ from Guid.Empty.
                Guid task = Guid.Parse(AgentClient.Text(response.task_info.task_uuid, 40));
                Assert.NotEqual(Guid.Empty, task);
            }
        }

        [Fact]
        public void UnknownControlCodeAnswersError()
        {
            using (AgentClient client = new AgentClient())
            {
                // 77 is not a defined control code, and no body is sent. The ack echoes 77 in
                // ctrl_code with an error code.
                FsAckPacket ack = AgentClient.Ack(client.Call((FsCtrlCode)77, null));
                Assert.Equal(FsAckCode.FS_ACK_ERR, ack.ack_code);
                Assert.Equal(77, ack.ctrl_code);
            }
        }

        [Fact]
        public void DeleteTaskSendsNoReplyAndKeepsConnection()
        {
            using (AgentClient client = new AgentClient())
            {
                FsVmDeleteTaskRequest request = new FsVmDeleteTaskRequest();
                // Send writes the request without reading any answer.
                client.Send(FsCtrlCode.FS_CTRL_DELETE_TASK, request);
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_CREATE_TASK, new FsVmCreateTaskRequest());
                // Had the delete produced a reply, this read would get it instead, so the echoed
                // ctrl_code shows the reply belongs to the create request.
                Assert.Equal((int)FsCtrlCode.FS_CTRL_CREATE_TASK, AgentClient.Ack(reply).ctrl_code);
            }
        }
    }
}
