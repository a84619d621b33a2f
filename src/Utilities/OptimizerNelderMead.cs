/*
 * Minimizes a scalar function of a vector with the Nelder–Mead simplex method, which uses no
 * derivatives. The public fmin entry hands off to a private routine. That routine wraps the
 * function with any fixed extra arguments and builds or copies an N+1 by N simplex. It then
 * repeatedly reflects, expands, contracts or shrinks the worst vertex. After each step the
 * vertices are re-sorted by value so row 0 is the best, the per-cycle event reports it, and the
 * loop ends on tolerance or the pass cap.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StokesUI.Utilities
{
    public class OptimizerNelderMead
    {
        public class MinimizerResults
        {
            public Vector<double> Result;
            public double FMin;
            public int Iterations;
        }

        public delegate void MinimizerCallback(Vector<double> BestSoFar, double CurrentFMin);
        /// <summary>
        /// Raised at the end of each simplex step, after re-sorting, with the current best vertex
        /// and its value; it is not raised on the pass that meets the tolerances, and handlers run
        /// on the minimizing thread.
        /// </summary>
        public event MinimizerCallback SingleCycleCompleteEvent;

        /// <summary>
        /// With args, func receives x followed by args in one vector, e.g. x=(1,2), args=(5) gives
        /// (1,2,5), so func reads its fixed parameters from the tail.
        /// </summary>
        private double WrapFunction(Func<Vector<double>, double> func, Vector<double> x, Vector<double> args)
        {
            if(args == null || args.Count == 0)
            {
                return func(x);
            }
            Vector<double> xargs = Vector<double>.Build.Dense(x.Count + args.Count);
            xargs.SetSubVector(0, x.Count, x);
            xargs.SetSubVector(x.Count, args.Count, args);
            return func(xargs);
        }

        /// <summary>
        /// Passes the function, start point, limits, optional simplex and the absolute tolerances
        /// xatol and fatol to the private minimizer.
        /// </summary>
        public MinimizerResults fmin(
            Func<Vector<double>, double> func,
            Vector<double> x0,
            Vector<double> args = null,
            double xtol = 1e-4,
            double ftol = 1e-4,
            int maxiter = 0,
            int maxfun = 0,
            bool full_output = false,
            bool disp = false,
            bool retall = false,
            Matrix<double> initial_simplex = null,
            double xatol = 1e-4,
            double fatol = 1e-4)
        {
            return _minimize_neldermead(func,
                x0,
                args,
                maxiter,
                maxfun,
                disp,
                retall,
                initial_simplex,
                xatol,
                fatol);
        }

        private MinimizerResults _minimize_neldermead(
            Func<Vector<double>, double> rawfunc,
            Vector<double> x0,
            Vector<double> args,
            int maxiter = 0,
            int maxfun = 0,
            bool disp = false,
            bool retall = false,
            Matrix<double> initial_simplex = null,
            double xatol = 1e-4,
            double fatol = 1e-4)
        {
            // Every evaluation goes through this closure, so vertices stay N long while func sees
            // args appended.
            Func<Vector<double>, double> func = xvector => WrapFunction(rawfunc, xvector, args);

            double rho = 1;
            double chi = 2;
            double psi = 0.5;
            double sigma = 0.5;
            double nonzdelt = 0.05;
            double zdelt = 0.00025;
            int N;

            Matrix<double> sim;
            if (initial_simplex == null)
            {
                N = x0.Count;
                sim = Matrix<double>.Build.Dense(N+1, N, 0);

                sim.SetRow(0, x0);
                // Vertex k+1 changes only coordinate k: up 5% if nonzero, else set to 0.00025, so
                // x0=(2,0) gives rows (2,0), (2.1,0), (2,0.00025).
                for(int k = 0; k < N;k++)
                {
                    Vector<double> y = Vector<double>.Build.DenseOfVector(x0);
                    if(y[k]!=0)
                    {
                        y[k] = (1 + nonzdelt) * y[k];
                    }
                    else
                    {
                        y[k] = zdelt;
                    }
                    sim.SetRow(k + 1, y);
                }
            }
            else
            {
                sim = Matrix<double>.Build.DenseOfMatrix(initial_simplex);
                // Size mismatches are only printed; the run continues with N taken from the column
                // count.
                if(sim.RowCount != sim.ColumnCount+1)
                {
                    Console.WriteLine("Simplex row column count invalid.");
                }
                if(x0.Count != sim.ColumnCount)
                {
                    Console.WriteLine("Size of simplex is not consistent with x0");
                }
                N = sim.ColumnCount;
            }

            // A limit of 0 means unset: both unset give 200N each (600 for N=3); a single unset
            // one becomes Int32.MaxValue, or 200N if the other already is Int32.MaxValue.
            if (maxiter == 0 && maxfun == 0)
            {
                maxiter = N * 200;
                maxfun = N * 200;
            }
            else if (maxiter == 0)
            {
                if(maxfun == Int32.MaxValue)
                {
                    maxiter = N * 200;
                }
                else
                {
                    maxiter = Int32.MaxValue;
                }
            }
            else if (maxfun == 0)
            {
                if(maxiter == Int32.MaxValue)
                {
                    maxfun = N * 200;
                }
                else
                {
                    maxfun = Int32.MaxValue;
                }
            }

            // LinearRangeInt32 includes both ends, so this is 1..N, every vertex but the best,
            // used by the shrink step.
            var one2np1 = Generate.LinearRangeInt32(1, N);
            Vector<double> fsim = Vector<double>.Build.Dense(N + 1, 0);
            for(int k = 0; k < N+1;k++)
            {
                fsim[k] = func(sim.Row(k));
            }

            // Sorting.Sort orders fsim ascending in place and permutes ind alongside, so ind[j] is
            // the original row of the j-th best vertex.
            List<int> ind = Generate.LinearRangeInt32(0, N).ToList();
            Sorting.Sort(fsim, ind);

            // Rows go into a copy because reordering sim in place would overwrite vertices not yet
            // moved.
            Matrix<double> sim1 = Matrix<double>.Build.DenseOfMatrix(sim);

            for (int j = 0; j < N + 1; j++)
            {
                sim1.SetRow(j,sim.Row(ind[j]));
            }
            // sort so sim[0,:] has the lowest function value
            sim = sim1;

            int iterations = 1;
            int funcalls = 1;
            // Passes are counted from 1, so at most maxiter - 1 steps run.
            while (funcalls < maxfun && iterations < maxiter)
            {
                Vector<double> row_diffs = Vector<double>.Build.Dense(N, 0);
                Vector<double> fsim_diffs = Vector<double>.Build.Dense(N, 0);

                // Stops only when every vertex is within xatol of the best in every coordinate and
                // every value within fatol of the best value; vertices 5e-5 apart with values 1e-3
                // apart keep going under the defaults.
                for(int j = 1; j < N + 1;j++)
                {
                    
                    row_diffs[j-1] = (sim.Row(0) - sim.Row(j)).AbsoluteMaximum();
                    fsim_diffs[j-1] = Math.Abs(fsim[0] - fsim[j]);
                }
                
                bool xatol_condition = row_diffs.AbsoluteMaximum() <= xatol;
                bool fatol_condition = fsim_diffs.AbsoluteMaximum() <= fatol;

                if (xatol_condition && fatol_condition)
                {
                    break;
                }

                // one step in simplex algorithm

                var xbar = sim.RemoveRow(N).ColumnSums() / N;

                // Reflect the worst vertex through the centroid of the others: xbar=(1,1),
                // worst=(3,1) give xr=(-1,1).
                var xr = (1 + rho) * xbar - rho * sim.Row(N);

                double fxr = func(xr);
                bool doshrink = false;

                // A new best tries twice the distance, xe = 3·xbar − 2·worst, (-3,1) here, and
                // keeps the lower of xe and xr.
                if(fxr < fsim[0])
                {
                    var xe = (1 + rho * chi) * xbar - rho * chi * sim.Row(N);
                    double fxe = func(xe);

                    if(fxe < fxr)
                    {
                        sim.SetRow(N, xe);
                        fsim[N] = fxe;
                    }
                    else
                    {
                        sim.SetRow(N, xr);
                        fsim[N] = fxr;
                    }
                }
                else
                {
                    if(fxr < fsim[N-1])
                    {
                        sim.SetRow(N, xr);
                        fsim[N] = fxr;
                    }
                    else
                    {
                        // Between second worst and worst: contract outside, halfway from xbar to
                        // xr, (0,1) here; failing to match fxr forces a shrink.
                        if(fxr < fsim[N])
                        {
                            Vector<double> xc = (1 + psi * rho) * xbar - psi * rho * sim.Row(N);
                            double fxc = func(xc);
                            if(fxc <= fxr)
                            {
                                sim.SetRow(N, xc);
                                fsim[N] = fxc;
                            }
                            else
                            {
                                doshrink = true;
                            }
                        }
                        else
                        {
                            // No better than the worst: contract inside, halfway from xbar to the
                            // worst, (2,1) here, kept only if it beats the worst value.
                            Vector<double> xcc = (1 - psi) * xbar + psi * sim.Row(N);
                            double fxcc = func(xcc);
                            if(fxcc < fsim[N])
                            {
                                sim.SetRow(N, xcc);
                                fsim[N] = fxcc;
                            }
                            else
                            {
                                doshrink = true;
                            }
                        }
                        // Shrink halves each vertex's distance to the best and re-evaluates it,
                        // costing N calls; row 0 and fsim[0] stay.
                        if(doshrink)
                        {
                            for(int j = 0; j < one2np1.Length;j++)
                            {
                                int row = one2np1[j];
                                sim.SetRow(row, sim.Row(0) + sigma * (sim.Row(row) - sim.Row(0)));
                                fsim[row] = func(sim.Row(row));
                            }
                        }
                    }
                }
                ind = Generate.LinearRangeInt32(0, N).ToList();
                Sorting.Sort(fsim, ind);

                sim1 = Matrix<double>.Build.DenseOfMatrix(sim);

                for (int j = 0; j < N + 1; j++)
                {
                    sim1.SetRow(j, sim.Row(ind[j]));
                }
                // sort so sim[0,:] has the lowest function value
                sim = sim1;

                SingleCycleCompleteEvent?.Invoke(sim.Row(0),fsim[0]);
                iterations += 1;
            }

            // Taken from sorted row 0, so it is the best vertex whether the loop converged or ran
            // out of passes.
            MinimizerResults result = new MinimizerResults()
            {
                Result = sim.Row(0).Clone(),
                FMin = fsim[0],
                Iterations = iterations
            };

            return result;
        }

    }
}
